using System;
using System.Collections.Generic;
using GalvoFen.Models;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Chỉ mục ngược: expressID hình học → các đoạn đời (<see cref="LifeSpan"/>) của nó
/// qua toàn bộ công tác đang nạp (mọi chuyên môn).
/// </summary>
public sealed class ElementLifecycleIndex
{
    /// <summary>expressID → danh sách đoạn đời (một đoạn cho mỗi loại công tác).</summary>
    public Dictionary<string, List<LifeSpan>> Elements { get; }
        = new(StringComparer.Ordinal);

    /// <summary>Số công tác <b>có liên kết</b> – để biết có gì đáng nạp không.</summary>
    public int TaskCount { get; private set; }
    /// <summary>Tổng số liên kết (element × công tác).</summary>
    public int LinkCount { get; private set; }

    /// <summary>
    /// Dựng chỉ mục từ danh sách công tác; các công tác cùng loại trên một cấu kiện
    /// được gộp thành một đoạn đời.
    /// </summary>
    public static ElementLifecycleIndex Build(IEnumerable<LifeTaskInput> tasks)
    {
        ElementLifecycleIndex index = new();
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (LifeTaskInput task in tasks)
        {
            // A task with no linked ids is skipped entirely, so TaskCount counts only tasks that
            // link at least one element.
            if (task.Ids == null || task.Ids.Count == 0) continue;
            index.TaskCount++;

            DateTime start = task.Start;
            // A finish earlier than start is clamped to start, so every span has Finish >= Start.
            DateTime finish = task.Finish < task.Start ? task.Start : task.Finish;
            // The set is reset per task: an id repeated within one task counts once, but the same
            // id in another task counts again.
            seen.Clear();

            foreach (string id in task.Ids)
            {
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue; // chống trùng trong 1 công tác
                index.LinkCount++;

                if (!index.Elements.TryGetValue(id, out List<LifeSpan>? spans))
                {
                    spans = new List<LifeSpan>(1);
                    index.Elements[id] = spans;
                }

                LifeSpan? span = null;
                // At most one span per task type per element; tasks of the same type widen it to
                // the union envelope, e.g. 1–5 and 8–10 become 1–10.
                foreach (LifeSpan candidate in spans)
                    if (candidate.Type == task.Type) { span = candidate; break; }

                if (span == null)
                {
                    span = new LifeSpan(task.Type, start, finish);
                    spans.Add(span);
                }
                else
                {
                    if (start < span.Start) span.Start = start;
                    if (finish > span.Finish) span.Finish = finish;
                }
                // Every contributing task index is recorded even when the span bounds do not
                // change.
                span.Tasks.Add(task.Index);
            }
        }

        return index;
    }
}
