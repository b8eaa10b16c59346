using System;
using System.Collections.Generic;
using GalvoFen.Models;

namespace GalvoFen.TimeLiner;

/// <summary>
/// <b>Trạng thái pha</b> – luật chung xác định pha của cấu kiện từ các đoạn đời của nó.
/// </summary>
public static class PhaseRules
{
    /// <summary>
    /// Pha của cấu kiện mốc <paramref name="start"/> khi xem ngữ cảnh <paramref name="view"/>,
    /// từ các loại tác vụ đang gán cho nó.
    ///
    /// <list type="bullet">
    ///   <item><description>Lắp đặt chưa bắt đầu ⇒ <see cref="PhaseStatus.Future"/>; đang chạy ⇒ <see cref="PhaseStatus.InProgress"/>; xong sau mốc ⇒ <see cref="PhaseStatus.New"/>; xong trước mốc ⇒ <see cref="PhaseStatus.Existing"/>.</description></item>
    ///   <item><description>Tạm thời: xong trước mốc ⇒ <see cref="PhaseStatus.Gone"/>; chưa bắt đầu ⇒ <see cref="PhaseStatus.Future"/>; còn lại ⇒ <see cref="PhaseStatus.Temporary"/>.</description></item>
    ///   <item><description>Phá dỡ ghi đè các pha khác trừ <see cref="PhaseStatus.Future"/> và <see cref="PhaseStatus.Gone"/>.</description></item>
    /// </list>
    /// </summary>
    public static PhaseStatus StatusOf(IReadOnlyList<LifeSpan> spans, DateTime start, DateTime view)
    {
        // Null or empty spans mean the element has no task link at all.
        if (spans == null || spans.Count == 0) return PhaseStatus.Unlinked;

        LifeSpan? construct = null, temporary = null, demolish = null, other = null;
        foreach (LifeSpan s in spans)
        {
            switch (s.Type)
            {
                case Sim4DTaskType.Construct: construct = s; break;
                case Sim4DTaskType.Temporary: temporary = s; break;
                case Sim4DTaskType.Demolish: demolish = s; break;
                // Every unlisted type lands here; if several exist, the last one in the list wins.
                default: other = s; break; // mối nối / liên quan: đánh dấu như lắp đặt
            }
        }

        PhaseStatus status;
        if (construct != null)
        {
            // Construct takes precedence over temporary and other types. Comparisons are
            // half-open: a span starting exactly at view is still Future, and one finishing
            // exactly at start is already Gone.
            if (construct.Start >= view) status = PhaseStatus.Future;
            else if (construct.Finish > view) status = PhaseStatus.InProgress;
            else if (construct.Finish > start) status = PhaseStatus.New;
            else status = PhaseStatus.Existing;
        }
        else if (temporary != null)
        {
            // Finishing before the start mark is checked first, so a temporary span wholly before
            // start is Gone even if view is also past it.
            if (temporary.Finish <= start) status = PhaseStatus.Gone;
            else if (temporary.Start >= view) status = PhaseStatus.Future;
            else status = PhaseStatus.Temporary;
        }
        else if (other != null)
        {
            // Other types only show as InProgress while overlapping the window (start, view);
            // otherwise they stay Unlinked.
            status = other.Start < view && other.Finish > start
                ? PhaseStatus.InProgress
                : PhaseStatus.Unlinked;
        }
        else status = PhaseStatus.Unlinked;

        // Demolish never revives Future or Gone. It can turn Unlinked into Gone or Demolished, so
        // a demolish-only element still gets a phase.
        if (demolish != null && status != PhaseStatus.Future && status != PhaseStatus.Gone)
        {
            if (demolish.Finish <= start) status = PhaseStatus.Gone;
            else if (demolish.Start < view) status = PhaseStatus.Demolished;
        }
        return status;
    }
}
