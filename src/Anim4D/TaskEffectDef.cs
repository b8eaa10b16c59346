// GalvoFen — Định nghĩa HIỆU ỨNG mẫu của TÁC VỤ ở bảng Gantt (mọc dưới đất / rơi trên cao / trượt vào).
//
// Schema "innofx/1", lưu/đọc dạng JSON camelCase.
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D;

/// <summary>Hiệu ứng mẫu của một tác vụ.</summary>
public sealed class TaskEffectDef {
  public const string SchemaName = "innofx/1";

  public static readonly string[] Kinds = { "grow", "drop", "slide" };
  public static readonly string[] Dirs = { "up", "down", "+x", "-x", "+y", "-y" };

  public string Schema { get; set; } = SchemaName;
  public string Kind { get; set; } = "grow";     // grow=mọc | drop=rơi | slide=trượt
  public string Dir { get; set; } = "up";        // up/down/+x/-x/+y/-y (slide mặc định +x)
  public double Dist { get; set; } = 3.0;        // quãng (m)
  public string Order { get; set; } = "together";// together | stagger
  public double Overlap { get; set; } = 0.5;     // stagger: mức chồng lấn giữa các cấu kiện
  public double From { get; set; } = 0.0;        // [từ…đến] trong khoảng 0…1; 0,1 = trọn khoảng.
  public string Ease { get; set; } = "linear";   // linear | easeOut | easeIn | easeInOut
  public double To { get; set; } = 1.0;

  /// <summary>Bản sao độc lập để sửa trên form.</summary>
  public TaskEffectDef Clone() => (TaskEffectDef)MemberwiseClone();

  /// <summary>Chuẩn hoá giá trị vô hiệu hoá về mặc định an toàn.</summary>
  public TaskEffectDef Normalize() {
    Schema = SchemaName;
    // Unknown kinds fall back to "grow"; the kind must be settled first because the Dir rules
    // below depend on it.
    Kind = Array.IndexOf(Kinds, Kind) >= 0 ? Kind : "grow";
    // Dir is compared without case and stored lower case; an invalid value gets +x for slide,
    // otherwise up.
    Dir = Array.IndexOf(Dirs, (Dir ?? "").ToLowerInvariant()) >= 0 ? Dir.ToLowerInvariant() : (Kind == "slide" ? "+x" : "up");
    // Vertical directions are not allowed for slide and become +x.
    if (Kind == "slide" && (Dir == "up" || Dir == "down")) Dir = "+x";
    // For drop, Dir is always +x whatever was given; Describe uses Dist for drop instead of Dir.
    if (Kind == "drop") Dir = "+x";                // rơi: Dir bị khoá.
    // NaN and infinity reset to the default; finite values are clamped to 0.1…100 m.
    Dist = double.IsFinite(Dist) ? Math.Clamp(Dist, 0.1, 100) : 3.0;
    Order = Order == "stagger" ? "stagger" : "together";
    Overlap = double.IsFinite(Overlap) ? Math.Clamp(Overlap, 0, 0.9) : 0.5;
    Ease = string.IsNullOrWhiteSpace(Ease) ? "linear" : Ease.Trim();
    From = double.IsFinite(From) ? Math.Clamp(From, 0, 1) : 0.0;
    To = double.IsFinite(To) ? Math.Clamp(To, 0, 1) : 1.0;
    // A range shorter than 0.01 or reversed resets to the full range 0…1.
    if (To - From < 0.01) { From = 0; To = 1; }      // sai dải ⇒ trở về mặc định.
    return this;
  }

  static readonly JsonSerializerOptions JsonOpts = new() {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,    // không tạo khoá rác
  };

  public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);
  public static TaskEffectDef? FromJson(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return null;
    // Deserialized values always pass through Normalize, and malformed JSON gives null instead of
    // throwing.
    try { return JsonSerializer.Deserialize<TaskEffectDef>(json, JsonOpts)?.Normalize(); }
    catch (Exception) { return null; }
  }

  /// <summary>Câu mô tả ngắn cho chú giải trên form ("Mọc lên từ dưới lên, lần lượt từng cấu kiện")</summary>
  public string Describe() {
    string k = Kind switch { "drop" => "Rơi xuống", "slide" => "Trượt vào", _ => "Mọc lên" };
    // Distance uses vi-VN formatting, so the decimal separator is a comma, e.g. 2.5 becomes "2,5".
    string d = Kind == "drop" ? $"từ cao {Dist.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("vi-VN"))} m"
                              : (Dir switch { "up" => "từ dưới lên", "down" => "từ trên xuống", _ => "theo " + Dir.ToUpperInvariant() });
    return $"{k} {d}" + (Order == "stagger" ? ", lần lượt từng cấu kiện" : "");
  }
}
