using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalvoFen.Views;

/// <summary>
/// Contextual tab của ribbon dạng nút: đọc `schema` (JSON) rồi dựng nút vào GroupBox
/// "Modify | …". Nút xếp thành cột, mỗi cột tối đa 2 nút; cột group nở theo số cột dựng được.
///
/// schema: { title?, items[] } trong đó item = { id, label, icon?, tip?, ok?, on?, why? }.
/// ok = false thì nút bị tắt và tooltip nêu lý do (why); on = true thì nút có nền sáng.
/// </summary>
public static class RibbonCtx
{
    /// <summary>Kích cỡ nút khi có chữ: 108×27.</summary>
    public const double BtnW = 108, BtnH = 27;

    /// <summary>Bề ngang nút khi chỉ hiện icon (compact).</summary>
    public const double IconW = 36;

    /// <summary>Tra hình cho khóa icon theo thứ tự ưu tiên; không có thì dùng "GeoProperty".</summary>
    public static object? Icon(FrameworkElement owner, string? icon)
    {
        if (icon != null && Icons.TryGetValue(icon, out var keys))
        {
            foreach (var key in keys)
            {
                // The first candidate that resolves to a Geometry wins. Resources of any other
                // type are skipped.
                if (owner.TryFindResource(key) is Geometry g) return g;
            }
        }
        // This can still be null, or not a Geometry, if the fallback resource is absent or of
        // another type.
        return owner.TryFindResource("GeoProperty");
    }

    private static string? S(JsonElement r, string k) =>
        r.ValueKind == JsonValueKind.Object && r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    /// <summary>Số cột sẽ dựng: số item có id, 2 item một cột (làm tròn lên).</summary>
    public static int Cols(JsonElement c)
    {
        if (c.ValueKind != JsonValueKind.Object || !c.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }
        var items_count = 0;
        foreach (var _ in items.EnumerateArray())
        {
            if (!string.IsNullOrEmpty(S(_, "id"))) items_count++;
        }
        // Rounds up to two per column: 5 items give 3 columns and 0 items give 0. Only items with
        // a non-empty string id count, the same rule Apply uses to skip items.
        return (items_count + 1) / 2;
    }

    /// <summary>Bề ngang group: mỗi cột một nút + 2, cộng thêm pad 18; không có cột thì 0.</summary>
    public static double GroupWidth(int cols, bool compact) => cols > 0 ? cols * ((compact ? IconW : BtnW) + 2) + 18 : 0;

    public static void Clear(GroupBox gb, Panel host, ColumnDefinition col)
    {
        host.Children.Clear();
        gb.Visibility = Visibility.Collapsed;
        col.Width = new GridLength(0);
    }

    /// <summary>
    /// Dựng nút theo schema, trả về signature để lần sau bỏ qua khi schema không đổi.
    /// <paramref name="active"/> là nền của nút đang bật; null thì dùng <see cref="ActiveBrush"/>.
    /// </summary>
    public static string Apply(FrameworkElement owner, GroupBox gb, Panel host, ColumnDefinition col, JsonElement c, string sig, System.Action<string> click, Brush? active = null, bool compact = false)
    {
        if (!(c.ValueKind == JsonValueKind.Object && c.TryGetProperty("items", out var its)
              && its.ValueKind == JsonValueKind.Array && its.GetArrayLength() > 0))
        {
            // Không dọn thì nút cũ còn đứng đó khi vùng chọn đã đổi.
            if (sig.Length > 0) Clear(gb, host, col);
            // An empty signature means nothing is shown. Clear runs only if a previous call built
            // something.
            return "";
        }
        var signature = (compact ? "c|" : "") + c.GetRawText();
        // The compact prefix makes a mode switch rebuild even when the JSON text is the same.
        // Identical text in the same mode keeps the existing buttons untouched.
        if (signature == sig) return sig; // cùng schema với lần trước: bỏ qua.

        host.Children.Clear();
        var title = S(c, "title");
        gb.Header = "Modify | " + (string.IsNullOrWhiteSpace(title) ? "Cấu kiện" : title);
        var sty = owner.TryFindResource("BeltarixButton") as Style;
        // Mỗi cột một StackPanel đứng, chứa tối đa 2 nút.
        StackPanel? sp = null;
        var j = 0;
        foreach (var it in c.GetProperty("items").EnumerateArray())
        {
            var id = S(it, "id");
            if (string.IsNullOrEmpty(id)) continue;
            var label = S(it, "label") ?? "";
            var tip = S(it, "tip") ?? label;
            var why = S(it, "why");
            // Enabled by default: only a JSON literal false disables the button. A string "false",
            // 0 or null leaves it enabled.
            var ok = !(it.TryGetProperty("ok", out var okv) && okv.ValueKind == JsonValueKind.False);
            var on = it.TryGetProperty("on", out var onv) && onv.ValueKind == JsonValueKind.True;
            // compact: tooltip thêm tên tác vụ vì nút không còn chữ.
            if (compact && tip != label) tip = label + "\n" + tip;
            var b = new Button { Content = compact ? null : label, Tag = Icon(owner, S(it, "icon")), Width = compact ? IconW : BtnW };
            b.IsEnabled = ok;
            // The reason is added only when the button is disabled and why has text.
            b.ToolTip = ok || string.IsNullOrWhiteSpace(why) ? tip : tip + "\n\nChưa dùng được: " + why;
            var v = b;
            AutomationProperties.SetName(v, label);
            if (sty != null) v.Style = sty;
            ButtonLayoutHelper.SetForceOrientation(v, Orientation.Horizontal);
            // Without this, a disabled button shows no tooltip, and the reason text added below
            // would never be seen.
            ToolTipService.SetShowOnDisabled(v, true);
            // The handler reports the item's id, not its label.
            var act = id;
            v.Click += (_, _) => click(act);
            var bd = new Border { CornerRadius = new CornerRadius(6), Margin = new Thickness(1, 0, 1, 0), Child = v, Background = on ? (active ?? ActiveBrush) : Brushes.Transparent };
            // j counts only the items that were kept, so skipped items never leave a gap in a
            // column's pair.
            if (j % 2 == 0)
            {
                sp = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
                host.Children.Add(sp);
            }
            sp!.Children.Add(bd);
            j++;
        }
        // The array was non-empty, but no item had an id. Nothing was built, so the group is
        // hidden the same way as for an empty schema.
        if (j == 0)
        {
            Clear(gb, host, col);
            return "";
        }

        gb.Visibility = Visibility.Visible;
        // Each child of host is one column. For example, 5 items make 3 columns, so the width is
        // 3*(108+2)+18 = 348, or 3*(36+2)+18 = 132 when compact.
        col.Width = new GridLength(GroupWidth(host.Children.Count, compact));
        return signature;
    }

    /// <summary>Khóa icon → các resource hình, theo thứ tự ưu tiên.</summary>
    private static readonly Dictionary<string, string[]> Icons = new(System.StringComparer.Ordinal)
    {
        ["props"]   = new[] { "GeoProperty" },
        ["copy"]    = new[] { "GeoCopy" },
        ["select"]  = new[] { "GeoSelectAll" },
        ["grid"]    = new[] { "GeoLink" },
        ["join"]    = new[] { "GeoCombine" },
        ["edit"]    = new[] { "PlanGeoEditSketch", "GeoEdit" },
        ["hole"]    = new[] { "GeoAddCircle" },
        ["del"]     = new[] { "GeoDelete" },
        ["open"]    = new[] { "GeoEdit" },
        ["ren"]     = new[] { "GeoRename" },
        ["tag"]     = new[] { "GeoLeader" },
        ["site"]    = new[] { "GeoOpen" },
        ["flip"]    = new[] { "GeoChange" },
        ["align"]   = new[] { "PlanGeoAlign", "GeoAlign" },
        ["move"]    = new[] { "PlanGeoMove", "GeoMove" },
        ["rotate"]  = new[] { "PlanGeoRotate", "GeoRotate" },
        ["dimwl"]   = new[] { "PlanGeoDimWl", "GeoDim" },
        ["upd"]     = new[] { "GeoRefresh" },
        ["reset"]   = new[] { "GeoReset" },
        ["eq"]      = new[] { "GeoDim" },
        ["ld"]      = new[] { "PlanGeoLine", "GeoMoveUp" },
        ["clear"]   = new[] { "GeoClear" },
        ["panel"]   = new[] { "PlanGeoArray", "GeoTaskColumns" },
    };

    /// <summary>Nền cho nút đang bật: xanh mờ, đủ để nhận ra mà không chói.</summary>
    public static readonly Brush ActiveBrush = MakeBrush();
    private static Brush MakeBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(56, 78, 165, 219));
        // Freezing makes the shared static brush read-only, so it can be used from any thread.
        brush.Freeze();
        return brush;
    }
}
