/*
 * Builds the Gantt canvas's labelled marks for scene inserts. EnsureRegistered installs Build as
 * the canvas provider and triggers a redraw. Build reads the current inserts from the showcase
 * controller singleton and turns each into a mark carrying its task id, position, label and
 * warning flag.
 */
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Controls;
using GalvoFen.Models;
using GalvoFen.TimeLiner;

namespace GalvoFen.Anim4D;

/// <summary>Mốc neo/cảnh cho GanttCanvas (provider đăng ký ở constructor TimeLinerVM).</summary>
public static class AnimGanttMarks
{
    public static void EnsureRegistered()
    {
        // The provider is set only once, so repeated calls neither replace it nor cause another
        // redraw.
        if (GanttCanvas.AnimMarksProvider != null) return;
        GanttCanvas.AnimMarksProvider = Build;
        GanttCanvas.NotifyAnimMarksChanged();
    }

    /// <summary>Nhãn mode tiếng Việt hiển thị ở mốc Gantt.</summary>
    public static string ModeText(AnimTimeMode m) => m switch
    {
        AnimTimeMode.Showcase => "Trình diễn",
        AnimTimeMode.Scale => "Co giãn",
        AnimTimeMode.MatchStart => "Khớp đầu",
        AnimTimeMode.MatchEnd => "Khớp cuối",
        AnimTimeMode.RealtimeLoop => "Lặp giây thật",
        _ => "Lặp",
    };

    private static IReadOnlyList<GanttAnimMark> Build(TimeLinerVM vm)
    {
        var list = new List<GanttAnimMark>();
        var svc = AnimShowcaseController.Instance;
        // Marks are added in OrderIndex order.
        foreach (var i in svc.GetInserts(vm).OrderBy(i => i.Row.OrderIndex))
        {
            var show = i.Mode == AnimTimeMode.Showcase;
            // Only Showcase inserts add the insert date as day/month.
            var text = i.SceneName + " · " + ModeText(i.Mode)
                + (show ? $" {i.At:dd/MM}" : "");
            // A failed level anchoring appends a warning text and also sets Warn below.
            if (i.Level.Active)
                text += i.Level.Ok ? " · " + i.Level.AnchorLevel : " · chưa neo được tầng";
            // Showcase marks sit at the computed insert date, while other modes sit at the task
            // start.
            list.Add(new GanttAnimMark
            {
                TaskId = i.TaskId,
                At = show ? i.At : i.Start,
                Showcase = show,
                Text = text,
                Warn = i.Level.Active && !i.Level.Ok,
            });
        }
        return list;
    }
}
