/*
 * Search filtering and naming helpers for a model/level/family browser tree. Fold reduces text to
 * a lowercase, accent-free form with single spaces, so Has can match by plain ordinal substring.
 * The Hit and HasHit methods chain from model to level to family, so a parent stays visible when
 * any descendant matches. LinkKidsConverter hands Model and Level nodes a filtered view of their
 * children through Accept, and RefreshAll re-runs those filters when the query changes.
 */
using System.Globalization;
using System.Windows.Data;
using GalvoFen.Anim4D;
using GalvoFen.Types;

namespace GalvoFen.Browsers;

public static class ProjectBrowserLogic
{
  /// <summary>
  /// Decomposes to FormD, drops nonspacing marks and maps 'đ'/'Đ' to 'd', so " Đà  Nẵng " becomes
  /// "da nang".
  /// </summary>
  public static string Fold(string? s)
  {
    if (string.IsNullOrEmpty(s)) return "";
    var raw = s.Normalize(System.Text.NormalizationForm.FormD);
    var sb = new System.Text.StringBuilder(raw.Length);
    var gap = false;
    foreach (var raws in raw)
    {
      // Bỏ hết dấu kết hợp, giữ chữ, quy "đ"/"Đ" về "d", hạ thường, gộp khoảng trắng.
      if (CharUnicodeInfo.GetUnicodeCategory(raws) == UnicodeCategory.NonSpacingMark) continue;
      var c = raws == 'đ' || raws == 'Đ' ? 'd' : char.ToLowerInvariant(raws);
      // A run of whitespace becomes at most one pending space, and it is written only before a
      // later character, so leading and trailing spaces vanish.
      if (char.IsWhiteSpace(c)) { gap = sb.Length > 0; continue; }
      if (gap) { sb.Append(' '); gap = false; }
      sb.Append(c);
    }
    return sb.ToString();
  }

  /// <summary>
  /// Only the texts are folded, so q must already be folded. An empty q matches everything, and
  /// null or empty texts are skipped.
  /// </summary>
  public static bool Has(string q, params string?[] texts)
  {
    if (string.IsNullOrEmpty(q)) return true;
    foreach (var t in texts)
      if (!string.IsNullOrEmpty(t) && Fold(t).Contains(q, StringComparison.Ordinal)) return true;
    return false;
  }

  /// <summary>
  /// Strips a leading "Ifc" in any case, so "IfcWall" gives "Wall".
  /// </summary>
  public static string PrettyType(string? t) => string.IsNullOrEmpty(t) ? "" : t.StartsWith("Ifc", StringComparison.OrdinalIgnoreCase) ? t[3..] : t;

  public static bool ModelHit(string q, BrowserItem m) => Has(q, m.Name);
  public static bool LevelHit(string q, BrowserItem l) => Has(q, l.Name);
  public static bool FamilyHit(string q, BrowserItem f) => Has(q, f.Name, f.Type);

  /// <summary>
  /// Only children in Group.Family are searched.
  /// </summary>
  public static bool LevelHasHit(string q, BrowserItem l) => l.Browers.Any(f => f.Group == Group.Family && FamilyHit(q, f));

  public static bool ModelHasHit(string q, BrowserItem m) =>
      m.Browers.Any(l => l.Group == Group.Level && (LevelHit(q, l) || LevelHasHit(q, l)));

  public static bool AcceptModel(string q, BrowserItem m) =>
      string.IsNullOrEmpty(q) || ModelHit(q, m) || ModelHasHit(q, m);

  /// <summary>
  /// A matching model name keeps its whole subtree. A Family child also passes when its Level
  /// owner's name matches, and other groups always pass.
  /// </summary>
  public static bool AcceptLinkChild(string q, BrowserItem? model, BrowserItem owner, BrowserItem child)
  {
    if (string.IsNullOrEmpty(q)) return true;
    if (model is not null && ModelHit(q, model)) return true;
    return child.Group switch
    {
      Group.Level => LevelHit(q, child) || LevelHasHit(q, child),
      Group.Family => owner.Group == Group.Level && LevelHit(q, owner) || FamilyHit(q, child),
      _ => true
    };
  }

  /// <summary>
  /// Counts through model, level and family. A family with null ElementIds counts its child items
  /// instead.
  /// </summary>
  public static int CountElements(IEnumerable<BrowserItem> models)
  {
    var n = 0;
    foreach (var m in models) foreach (var l in m.Browers) foreach (var f in l.Browers)
          n += f.ElementIds?.Count ?? f.Browers.Count;
    return n;
  }

  private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

  // Cùng tên kể cả khi lưu NFD: so ở dạng tổ hợp, trimmed, không phân hoa/thường.
  public static bool SameName(string? a, string? b)
    => string.Equals((a ?? "").Trim().Normalize(System.Text.NormalizationForm.FormC),
                     (b ?? "").Trim().Normalize(System.Text.NormalizationForm.FormC),
                     StringComparison.OrdinalIgnoreCase);

  // Tên nhân bản: "… (2)", rồi "… (3)", tới khi không trùng tên nào trong danh sách.
  public static string CopyName(string? name, IEnumerable<string> existing)
  {
    // The list is materialised once because every loop pass scans it again.
    var used = existing.ToList();
    var baseName = (name ?? "").Trim();
    var n = 2;
    // A trailing "(number)" is peeled off and the count resumes after it, so "Bảng A (3)" tries
    // "Bảng A (4)" first. The regex allows at most six digits, so int.Parse cannot overflow.
    var m = System.Text.RegularExpressions.Regex.Match(baseName, @"^(.*\S)\s*\((\d{1,6})\)$");
    if (m.Success) { baseName = m.Groups[1].Value; n = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) + 1; }
    if (baseName.Length == 0) baseName = "Bảng thống kê";
    while (true)
    {
      var cand = baseName + " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
      if (!used.Any(x => SameName(x, cand))) return cand;
      n++;
    }
  }

  // Đối chiếu tên mới với mọi bảng khác; sửa chính nó (cùng id) thì được giữ tên cũ.
  public static string? CheckName(string? newName, string? selfId, IEnumerable<(string? Id, string? Name)> others)
  {
    var name = (newName ?? "").Trim();
    if (name.Length == 0) return "Tên bảng thống kê không được để trống.";
    // Entries whose id equals selfId are skipped, including when both are null. Returns null when
    // the name is acceptable, otherwise a message.
    foreach (var (id, other) in others)
      if (id != selfId && SameName(other, name))
        return "Đã có bảng thống kê tên \"" + other!.Trim() + "\". Đặt tên khác.";
    return null;
  }

  public static string Footer(int models, int elements, int views, int sheets, int tables, bool loading)
  {
    var s = $"{models.ToString(Vi)} mô hình, {elements.ToString("N0", Vi)} cấu kiện, {views.ToString(Vi)} view, {sheets.ToString(Vi)} bản vẽ, {tables.ToString(Vi)} bảng";
    // Khi cây mô hình còn đang dựng thì thêm nhãn phía trước.
    return loading ? $"Đang dựng cây mô hình... {s}" : s;
  }
}

public sealed class LinkKidsConverter : System.Windows.Data.IValueConverter
{
  /// <summary>
  /// Weak references let views of closed branches be collected. Dead ones are pruned once more than
  /// 256 accumulate.
  /// </summary>
  private readonly List<WeakReference<ListCollectionView>> _made = new();
  public Func<BrowserItem, BrowserItem, bool>? Accept { get; set; }

  public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
  {
    if (value is not BrowserItem node) return null;                          // binding chưa nối: giữ cũ
    // Only Model and Level nodes get a filtered view. Other nodes get their raw child list.
    if (node.Group is not Group.Model and not Group.Level) return node.Browers;  // Family/View: trả list gốc
    var view = new ListCollectionView(node.Browers);                         // cùng list với nhánh thường
    // Items that are not BrowserItem, or any item when Accept is unset, always pass.
    view.Filter = o => o is not BrowserItem b || Accept is null || Accept(node, b);
    if (_made.Count > 256) _made.RemoveAll(w => !w.TryGetTarget(out _));
    _made.Add(new WeakReference<ListCollectionView>(view));
    return view;
  }

  /// <summary>
  /// The binding is one-way, so nothing is written back.
  /// </summary>
  public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;

  // Gọi khi ô tìm đổi: dựng lại filter trên mọi view còn sống (view đã bị thu gom thì bỏ)
  public void RefreshAll()
  {
    _made.RemoveAll(w => !w.TryGetTarget(out _));
    foreach (var w in _made)
      if (w.TryGetTarget(out var view)) try { view.Refresh(); } catch { }
  }
}
