using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalvoFen.Types;

namespace GalvoFen.Evnovik;

/// <summary>
/// Thư viện BeltarixFamily ĐANG SOẠN trong bộ soạn thư viện.
/// Nguồn duy nhất: cây JsonObject của gói; mọi sửa đi qua hàm công khai,
/// tự dựng lại thư viện để kiểm (<see cref="EvnovikJs"/>), và theo nhịp: việc lớn là một nấc hoàn tác.
/// Tham số/kích thước/mặt có hai chiều: bảng (chỉ số chính xác, theo mẫu) và hình 3D (trực tiếp, nhiều nấc).
/// </summary>
public sealed partial class FamilyEditDoc
{
    /// <summary>Đọc chữ gõ thành giá trị theo kiểu dữ liệu; trả lý do khi không đọc được, null khi xong.</summary>
    public static string? ParseValue(string data, string text, out JsonNode? v)
    {
        v = null;
        switch (data)
        {
            case "bool":
                var t = text.Trim().ToLowerInvariant();
                if (t is "có" or "co" or "true" or "1" or "x") { v = JsonValue.Create(true); return null; }
                // An empty entry counts as false.
                if (t is "không" or "khong" or "false" or "0" or "") { v = JsonValue.Create(false); return null; }
                return "Gõ Có hoặc Không.";
            case "text":
            case "material":
                v = JsonValue.Create(text);
                return null;
            case "integer":
                // Integers accept a number within 1e-9 of a whole value, for example
                // "3.0000000001" is stored as 3.
                if (!TryNum(text, out var n) || Math.Abs(n - Math.Round(n)) > 1e-9) return "Gõ 1 số nguyên.";
                v = JsonValue.Create(Math.Round(n));
                return null;
            default:
                if (TryNum(text, out var x)) { v = JsonValue.Create(x); return null; }
                // Any data kind not named above, such as length or angle, is stored as a plain
                // number; the unit hint only changes the message.
                return "Gõ 1 số" + (data == "length" ? " (mm)" : data == "angle" ? " (độ)" : "") + ".";
        }
    }

    /// <summary>Bản EvnovikRow để nhét vào chuỗi trình dựng — preview CHƯA lưu.</summary>
    public EvnovikRow ToRow() => new()
    {
        Id = HexId.IsMatch(Id) ? Id : new string('0', 32),
        Name = Name.Length > 0 ? Name : "?",
        Tpl = TemplateId,
        Rev = Rev,
        Json = Json,
        Preview = Preview,
        SrcPath = FilePath ?? "",
    };

    /// <summary>Kiểm thư viện đang soạn: lỗi và cảnh báo, theo từng loại.</summary>
    public List<FamilyEditIssue> Check()
    {
        var issues = new List<FamilyEditIssue>();
        if (!HexId.IsMatch(Id)) issues.Add(new("error", "Mã định danh thư viện phải là 32 ký tự hex (Lưu thành để tạo mã mới).", ""));
        if (Name.Length == 0) issues.Add(new("error", "Thư viện chưa có tên.", ""));
        var tpl = EvnovikTemplates.Get(TemplateId);
        if (tpl != null)
            foreach (var n in NameIssues) issues.Add(new("warn", "Tên thư viện chưa theo QĐ 348: " + n + ".", ""));
        if (tpl == null)
        {
            issues.Add(new("error", "Mẫu \"" + TemplateId + "\" chưa có trong bản GalvoFen này.", ""));
            return issues;
        }
        if (TemplateVersion > tpl.Version)
            issues.Add(new("error", "Thư viện soạn bằng mẫu mới hơn bản mẫu đang có.", ""));
        var jsErr = EvnovikJs.LoadError;
        if (jsErr != null)
        {
            issues.Add(new("error", jsErr, ""));
            return issues;
        }
        var fam = new EvnovikFamily(ToRow());
        try
        {
            if (fam.ReadError != null) { issues.Add(new("error", fam.ReadError, "")); return issues; }
            var p = fam.Prepare();
            if (!p.Ok) { issues.Add(new("error", p.Error?.Message ?? "Không đọc được thư viện.", "")); return issues; }
            foreach (var w in p.Warns) issues.Add(new("warn", w.Message, ""));
            foreach (var ft in fam.FileTypes)
            {
                var vals = fam.FileTypeValues(ft);
                var c = fam.Def.Evaluate(vals);
                foreach (var i in c.Issues) issues.Add(new(i.IsError ? "error" : "warn", i.Message, ft.Name));
                // The type is built into a shape only when evaluation reported no errors, so the
                // same fault is not reported twice.
                if (!c.Issues.Any(i => i.IsError))
                {
                    var bad = fam.CheckType(fam.Def.Canon(vals));
                    if (bad != null) issues.Add(new("error", bad, ft.Name));
                }
            }
        }
        finally
        {
            // The check builds a throwaway family; its key is dropped unless it is the cached
            // preview's key or a key in use by the project.
            try { if (fam.Key != _fam?.Key && !IsProjectKey(fam.Key)) EvnovikJs.Drop(fam.Key); } catch { }
        }
        return issues;
    }

    /// <summary>Dựng thử bản đang soạn (cache theo chuỗi gói); null = không dựng được, lý do ở <see cref="PrepareError"/>.</summary>
    public EvnovikFamily? TryFamily()
    {
        var json = Json;
        // The cache is keyed on the package JSON string, so any edit forces a rebuild. A cached
        // family is still re-prepared and returned only when that succeeds.
        if (_famJson == json) return _fam != null && _fam.Prepare().Ok ? _fam : null;
        var old = _fam;
        _fam = null;
        _famJson = json;
        _prepErr = null;
        // The previous build's JS key is released unless the project library still uses the same
        // key, which would break its shapes.
        if (old != null && !IsProjectKey(old.Key)) { try { EvnovikJs.Drop(old.Key); } catch { } }
        try
        {
            var fam = new EvnovikFamily(ToRow());
            if (fam.ReadError != null) { _prepErr = fam.ReadError; return null; }
            var p = fam.Prepare();
            if (!p.Ok) { _prepErr = p.Error?.Message ?? "Không đọc được thư viện."; return null; }
            _fam = fam; return fam;
        }
        catch (Exception ex) { _prepErr = ex.Message; return null; }
    }

    /// <summary>Khóa đang được thư viện của dự án dùng thì không được thả.</summary>
    private static bool IsProjectKey(string key)
    {
        try { return EvnovikLibrary.Instance.Families.Any(f => f.Key == key); }
        catch { return false; }
    }

    // ================= hình 3D =================

    public string? PrepareError()
    {
        var jsErr = EvnovikJs.LoadError;
        if (jsErr != null) return jsErr;
        if (TemplateId.Length == 0 || EvnovikTemplates.Get(TemplateId) == null)
            return "Mẫu \"" + TemplateId + "\" chưa có trong bản GalvoFen này.";
        return TryFamily() == null ? _prepErr ?? "Không đọc được thư viện." : null;
    }

    public EvnovikShape? Shape(string type)
    {
        var fam = TryFamily();
        // An unknown type name falls back to the first type in the file.
        var ft = fam?.FileTypes.FirstOrDefault(t => t.Name == type) ?? fam?.FileTypes.FirstOrDefault();
        if (fam == null || ft == null) return null;
        try
        {
            return EvnovikJs.Shape(fam.Key, fam.TypeInputFile(fam.Def.Canon(fam.FileTypeValues(ft))));
        }
        catch (Exception ex)
        {
            return new EvnovikShape { Ok = false, Error = new() { Code = "JS", Message = ex.Message } };
        }
    }

    // ================= phần lưu =================
    /// <summary>
    /// Nội dung của thư viện, bỏ qua "rev": dùng để biết bản đang soạn có khác bản đã lưu không.
    /// Sửa rồi hoàn tác về như cũ thì "thay đổi" cũng phải mất (rev tăng mỗi lần lưu, không so được với nhau).
    /// </summary>
    public string ContentSig()
    {
        // The tree is cloned so that removing rev does not change the document.
        var cp = (JsonObject)_root.DeepClone();
        cp.Remove("rev");
        return cp.ToJsonString();
    }

    /// <summary>
    /// Metres per document length unit; any unit other than m or cm counts as millimetres.
    /// </summary>
    public double LenK => LenUnit switch { "m" => 1.0, "cm" => 0.01, _ => 0.001 };

    /// <summary>Bản đang soạn dưới dạng <see cref="EvnovikPackage"/> để đưa thử lên 3D.</summary>
    public EvnovikPackage ToPackage()
    {
        var p = EvnovikFile.FromJson(Json, Preview);
        return new() { Json = p.Json, Preview = p.Preview, Id = p.Id, Rev = p.Rev, Name = p.Name,
                       TemplateId = p.TemplateId, TemplateVersion = p.TemplateVersion, Path = FilePath ?? "" };
    }

    /// <summary>Lưu thành tệp gói. Trả lý do, hoặc null khi xong.</summary>
    public string? Save(string path, bool newId = false, string? newName = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return "Chưa chọn tệp.";
        if ((newId && !string.IsNullOrWhiteSpace(newName) ? newName : Name).Trim().Length == 0)
            return "Thư viện cần có Tên trước khi lưu.";
        if (Author.Length == 0)
            return "Thư viện cần có Người soạn trước khi lưu: ghi ở ô Người soạn.";
        var backup = _root.ToJsonString();
        try
        {
            // A new id always restarts rev at 1, and a given new name replaces the current one.
            if (newId) { _root["id"] = Guid.NewGuid().ToString("N"); _root["rev"] = 1;
                         if (!string.IsNullOrWhiteSpace(newName)) { AdoptIdc(newName!.Trim()); _root["name"] = newName!.Trim(); } }
            else if (_isNew && HexId.IsMatch(Id)) { /* id ấn định sẵn */ }
            else if (Json != _savedJson || !HexId.IsMatch(Id))
            {
                if (!HexId.IsMatch(Id)) _root["id"] = Guid.NewGuid().ToString("N");
                // Rev only moves up when the content differs from the last saved JSON or the id
                // had to be regenerated; saving an unchanged file keeps its rev. Math.Max keeps
                // the first stored rev at 1 or more.
                _root["rev"] = Math.Max(1, Rev + 1);    // cột rev là INTEGER
            }
            _root["format"] = "innofamily/3";
            // S072: HasCoreChoice + lõi chưa chọn: lưu nếu chỉ duy nhất một lõi khớp — không thì để trống.
            if (HasCoreChoice && Core == null)
            {
                var g = CoreGuess();
                // The core is filled in only when exactly one guess fits; zero or several guesses
                // leave it empty.
                if (g != null && g.Count == 1) _root["core"] = g[0];
            }
            var json = Json;
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var za = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(
                    za.CreateEntry("family.json", CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                    w.Write(json);
                if (Preview is { Length: > 0 })
                    using (var ps = za.CreateEntry("preview.png", CompressionLevel.NoCompression).Open())
                        ps.Write(Preview, 0, Preview.Length);
            }
            // Writing goes to a sibling temp file and only then replaces the target, so a failed
            // write never leaves a half-written package at the path; the catch deletes that temp
            // file.
            File.Move(tmp, path, true);
            // After saving under a new id the undo and redo stacks are cleared, so undoing cannot
            // carry the split copy back onto the source family's id.
            if (newId) { FromFamily = null; _undo.Clear(); _redo.Clear(); }  // bản tách: hoàn tác phía sau không được quay lên bản gốc
            _isNew = false;
            FilePath = path;
            _savedJson = json;
            Changed?.Invoke();
            return null;
        }
        catch (Exception ex)
        {
            // Any failure restores the tree from the JSON taken before the id, rev, format and
            // core were touched, so a failed save leaves the document exactly as it was.
            _root = (JsonObject)JsonNode.Parse(backup)!;
            try { if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp"); } catch { }
            return "Không lưu được tệp: " + ex.Message;
        }
    }

    // ================= hoàn/làm =================

    /// <summary>Chỉ nâng rev (không bao giờ lùi), không đẩy nấc hoàn tác.</summary>
    public void BumpRev(int rev)
    {
        _root["rev"] = Math.Max(rev, Rev);
        Changed?.Invoke();
    }

    /// <summary>
    /// Nhóm các sửa của một việc thành MỘT nấc hoàn tác. <c>Batch</c> lồng bên trong chỉ chạy việc.
    /// Việc lỗi thì quay lại như trước và trả lý do; không có gì đổi thì không thêm nấc.
    /// </summary>
    public string? Batch(Func<string?> work)
    {
        // A nested call only runs the work; the outermost call owns the backup, the single undo
        // step and the Changed event.
        if (_batch > 0) return work();
        var backup = _root.ToJsonString();
        var uMark = _undo.Count;        // nấc hoàn tác mở bởi việc này — bỏ khi "không đổi"
        // Redo is copied out because inner calls may clear it; on failure or no change it is put
        // back unchanged.
        var rMark = _redo.ToList();
        _batch++;
        string? fail;
        try { fail = work(); }
        catch (Exception ex) { fail = "Không sửa được: " + ex.Message; }
        finally { _batch--; }
        // Undo steps pushed by inner calls during the work are dropped, so the whole job collapses
        // into the one backup added below.
        if (_undo.Count > uMark) _undo.RemoveRange(uMark, _undo.Count - uMark);
        // không đổi gì cả: giữ nguyên hoàn tác/làm lại như trước.
        var unchanged = fail is null && _root.ToJsonString() == backup;
        // A failed job rolls the tree back to the backup; a job that changed nothing adds no undo
        // step and leaves redo as it was.
        if (fail != null || unchanged)
        { if (fail != null) _root = (JsonObject)JsonNode.Parse(backup)!;
          _redo.Clear(); _redo.AddRange(rMark); return fail; }
        _undo.Add(backup);
        // The oldest step is dropped once the stack passes MaxUndo, so history is bounded.
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        _redo.Clear();
        Changed?.Invoke();
        return null;
    }

    /// <summary>Áp việc trong một nấc: bản đang dựng được mà áp xong hỏng thì quay lại và trả lý do.</summary>
    public string? Guarded(Func<string?> work, string what, string? type = null)
    {
        // The result is judged against the state before the work: if the family already failed to
        // build, the new error is not blamed on this edit and the work is kept.
        var okBefore = PrepareError() == null && (type == null || ShapeError(type) == null);
        return Batch(() =>
        {
            var r = work();
            if (r != null || !okBefore) return r;
            var e = PrepareError() ?? (type != null ? ShapeError(type) : null);
            return e == null ? null : "Không " + what + " được: " + e;
        });
    }

    /// <summary>Lý do bản đang soạn không dựng được hình của loại; null = dựng được.</summary>
    public string? ShapeError(string type)
    {
        var e = PrepareError();
        if (e != null) return e;
        var sh = Shape(type);
        if (sh == null) return "Chưa dựng được hình.";
        return sh.Error?.Message ?? sh.Issues.FirstOrDefault(i => i.IsError)?.Message;
    }

    // ================= chiều dài có đơn vị =================

    public bool TryLen(string? expr, out double v)
    {
        v = 0;
        var m = LenRe.Match(expr ?? "");
        if (!m.Success) return false;
        if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n)) return false;
        // A number with no unit is read in the document's own unit. With LenUnit "cm", "2 m" gives
        // 2 × 1.0 / 0.01 = 200.
        var k = m.Groups[2].Value switch { "m" => 1.0, "cm" => 0.01, "mm" => 0.001, _ => LenK };
        v = n * k / LenK;
        return double.IsFinite(v);
    }

    /// <summary>Biểu thức chỉ là một tên tham số thì trả tên đó, không thì null.</summary>
    public static string? SingleIdent(string? expr)
    {
        var s = (expr ?? "").Trim();
        return KeyRe.IsMatch(s) ? s : null;
    }

    /// <summary>Giá trị số của tham số nhập (theo loại nếu là tham số loại); null = tính bằng công thức hoặc không có.</summary>
    public double? ParamNumber(string type, string key)
    {
        var p = Param(key);
        if (p == null || p.IsComputed) return null;
        return D(p.IsType ? TypeValue(type, key) : p.Default);
    }

    /// <summary>Dựng hình của loại với vài tham số đổi tạm (không ghi vào gói).</summary>
    public EvnovikShape? ShapeWith(string type, IReadOnlyDictionary<string, double>? values)
    {
        var fam = TryFamily();
        var ft = fam?.FileTypes.FirstOrDefault(t => t.Name == type) ?? fam?.FileTypes.FirstOrDefault();
        if (fam == null || ft == null) return null;
        try
        {
            var input = fam.TypeInputFile(fam.Def.Canon(fam.FileTypeValues(ft)));
            Dictionary<string, object>? inst = null;
            if (values != null)
                foreach (var (k, val) in values)
                {
                    var p = fam.Param(k);
                    if (p == null || p.IsComputed) continue;
                    // Type parameters override the type input; instance parameters go into a
                    // separate map that is created only when needed. Computed or unknown keys are
                    // ignored.
                    if (p.IsType) input[k] = val;
                    else (inst ??= new Dictionary<string, object>(StringComparer.Ordinal))[k] = val;
                }
            return EvnovikJs.Shape(fam.Key, input, inst);
        }
        catch (Exception ex)
        {
            return new EvnovikShape { Ok = false, Error = new() { Code = "JS", Message = ex.Message } };
        }
    }

    /// <summary>Dựng hình của loại với một kích thước đổi tạm trên bản sao của gói.</summary>
    public EvnovikShape? ShapeWithDim(string type, string dimId, string value)
    {
        if (DimObj(dimId) == null) return null;
        EvnovikFamily? fam = null;
        try
        {
            var cp = (JsonObject)_root.DeepClone();
            // Only the clone is edited, so the trial dimension value never reaches the document or
            // its undo history.
            var dim = (cp["dims"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => S(x["id"]) == dimId);
            if (dim == null) return null;
            dim["value"] = Expr(value);
            var row = ToRow();
            row.Json = cp.ToJsonString(WriteOpt);
            row.Preview = null;
            row.SrcPath = "";
            fam = new EvnovikFamily(row);
            if (fam.ReadError != null || !fam.Prepare().Ok) return null;
            var ft = fam.FileTypes.FirstOrDefault(x => x.Name == type) ?? fam.FileTypes.FirstOrDefault();
            if (ft == null) return null;
            return EvnovikJs.Shape(fam.Key, fam.TypeInputFile(fam.Def.Canon(fam.FileTypeValues(ft))));
        }
        catch (Exception ex)
        {
            return new EvnovikShape { Ok = false, Error = new() { Code = "JS", Message = ex.Message } };
        }
        finally
        {
            // Same rule as in Check: the temporary copy's key is released only when no cached
            // preview or project family shares it.
            try { if (fam != null && fam.Key != _fam?.Key && !IsProjectKey(fam.Key)) EvnovikJs.Drop(fam.Key); } catch { }
        }
    }

    public EvnovikShape? ShapeWithDriver(string type, FamilyEditDriver d, double value) =>
        d.Kind == "param"
            ? ShapeWith(type, new Dictionary<string, double>(StringComparer.Ordinal) { [d.Id] = value })
            : ShapeWithDim(type, d.Id, Num0(value));

    /// <summary>Tìm tham số hoặc kích thước kéo được mặt <paramref name="plane"/>, kèm độ dốc; null thì lý do ở <paramref name="why"/>.</summary>
    public FamilyEditDriver? DriverOf(string type, string plane, EvnovikShape? now, out string? why)
    {
        why = null;
        if (now == null || !now.Pos.TryGetValue(plane, out var at))
        {
            why = "Chưa tính được vị trí mặt " + plane + ".";
            return null;
        }
        var cands = new List<(string Kind, string Key, double Value, double? Min, double? Max)>();
        string? formula = null;
        foreach (var dim in Dims)
        {
            if (dim.IsEq || (dim.From != plane && dim.To != plane)) continue;
            var key = SingleIdent(dim.Value);
            if (key != null)
            {
                var p = Param(key);
                if (p != null && !p.IsComputed && p.Data == "length" && ParamNumber(type, key) is double pv)
                {
                    // A dimension set straight to a length parameter is put first, so editing that
                    // parameter is preferred over a literal number.
                    cands.Insert(0, ("param", key, pv, p.Min, p.Max));
                    continue;
                }
            }
            if (TryLen(dim.Value, out var len))
                cands.Add(("dim", dim.Id, len, null, null));
            else
            {
                formula ??= dim.Value;
                var keys = Idents(dim.Value).Where(k =>
                {
                    var pk = Param(k);
                    return pk != null && !pk.IsComputed && pk.Data == "length";
                }).ToList();
                // A formula can only be dragged when it holds exactly one input length parameter
                // with a numeric value; otherwise only the formula text is kept for the message.
                if (keys.Count == 1 && ParamNumber(type, keys[0]) is double kv)
                {
                    var lp = Param(keys[0])!;
                    cands.Add(("param", keys[0], kv, lp.Min, lp.Max));
                }
            }
        }
        foreach (var c in cands)
        {
            // The probe step is 1% of the value, but never less than 1. A value of 2500 is probed
            // at 2525; a value of 40 is probed at 41.
            var step = Math.Max(1.0, Math.Abs(c.Value) * 0.01);
            var drv = new FamilyEditDriver(c.Kind, c.Key, c.Value, 0, c.Min, c.Max);
            var moved = ShapeWithDriver(type, drv, c.Value + step);
            if (moved != null && moved.Pos.TryGetValue(plane, out var to))
            {
                // Slope is face movement per unit of driver change. A face that moves 50 for a
                // step of 25 gives a slope of 2.
                var slope = (to - at) / step;
                // The negated test also rejects a NaN slope, so a candidate is only taken when the
                // face really moves.
                if (!(Math.Abs(slope) < 1e-9)) return drv with { Slope = slope };
            }
        }
        var pl = Plane(plane);
        why = cands.Count > 0 ? "Mặt " + plane + " đứng yên khi đổi kích thước nối với nó (mặt gốc, hoặc ràng buộc khác đang giữ)."
            : formula != null ? "Mặt " + plane + " theo công thức " + formula + ": sửa tham số trong công thức."
            : pl != null && pl.Template ? "Mặt " + plane + " là mặt của mẫu, chưa có kích thước nào của thư viện đẩy nó."
            : "Mặt " + plane + " chưa có kích thước dạng số hoặc tham số để kéo.";
        return null;
    }

    /// <summary>Ghi giá trị tham số: tham số loại thì vào ô của loại, không thì vào giá mặc định.</summary>
    public string? SetValueFor(string type, string key, string text)
    {
        var p = Param(key);
        if (p == null) return "Không có tham số \"" + key + "\".";
        if (p.IsComputed) return "Tham số \"" + p.Name + "\" tính bằng công thức.";
        if (!p.IsType) return SetParam(key, "default", text);
        if (TypeCols.Contains(key)) return SetTypeValue(type, key, text);
        // A type parameter that has no type column yet gets its columns synced first, in the same
        // undo step as the value.
        return Batch(() => Do(() => { SyncCols(); return null; }) ?? SetTypeValue(type, key, text));
    }

    public string? ApplyDriver(string type, FamilyEditDriver d, double value) =>
        d.Kind == "param" ? SetValueFor(type, d.Id, Num(value)) : SetDim(d.Id, "value", Num(value));

    /// <summary>Tham số nhập dạng chiều dài.</summary>
    public List<FamilyEditParam> LengthInputs => Params.Where(p => !p.IsComputed && p.Data == "length").ToList();

    /// <summary>Gắn tham số chiều dài có sẵn vào kích thước.</summary>
    public string? LabelDim(string dimId, string key)
    {
        var p = Param(key);
        if (p == null) return "Không có tham số \"" + key + "\".";
        if (p.Data != "length") return "Tham số " + key + " không phải chiều dài.";
        return SetDim(dimId, "value", key);
    }

    /// <summary>Tạo tham số chiều dài mới mang giá hiện tại rồi gắn vào kích thước, trong một nấc.</summary>
    public string? LabelDimNew(string dimId, string key, string name, double current)
    {
        var dim = Dims.FirstOrDefault(d => d.Id == dimId);
        if (dim == null || dim.IsEq) return "Không có kích thước khoảng \"" + dimId + "\".";
        return Batch(() =>
        {
            // The parameter, its default, its value in every type and the link to the dimension
            // all land in one undo step; any failure rolls all of them back.
            var r = AddParam(key, name, "length", "type", "");
            if (r != null) return r;
            r = SetParam(key, "default", Num(current));
            if (r != null) return r;
            // The type names are copied first so the loop does not depend on a collection that the
            // value writes may change.
            foreach (var t in TypeNames.ToList())
            {
                r = SetTypeValue(t, key, Num(current));
                if (r != null) return r;
            }
            return SetDim(dimId, "value", key);
        });
    }

    /// <summary>Bỏ tham số khỏi kích thước, giữ giá hiện tại dạng số.</summary>
    public string? UnlabelDim(string dimId, double current) => SetDim(dimId, "value", Num(current));

    /// <summary>Tham số chiều dài để thử co giãn: từ nửa đến gấp rưỡi giá hiện tại, trong giới hạn của tham số.</summary>
    public List<FamilyEditFlexTarget> FlexTargets(string type)
    {
        var list = new List<FamilyEditFlexTarget>();
        foreach (var p in Params)
        {
            if (p.IsComputed || p.Data != "length") continue;
            if (ParamNumber(type, p.Key) is not double cur || Math.Abs(cur) < 1e-9) continue;
            // Min and Max keep the range ordered for a negative value as well. A value of -100
            // gives -150 to -50.
            var lo = Math.Min(cur * 0.5, cur * 1.5);
            var hi = Math.Max(cur * 0.5, cur * 1.5);
            if (p.Min is double mn) lo = Math.Max(lo, mn);
            if (p.Max is double mx) hi = Math.Min(hi, mx);
            // A parameter is skipped when its own bounds leave no room to vary within the
            // half-to-one-and-a-half range.
            if (hi - lo < 1e-9) continue;
            list.Add(new FamilyEditFlexTarget(p.Key, p.Name, cur, lo, hi));
        }
        return list;
    }

    /// <summary>Hai trục còn lại của một trục.</summary>
    public static (string, string) PairOf(string axis) => axis switch
    {
        "x" => ("y", "z"),
        "y" => ("x", "z"),
        _ => ("x", "y"),
    };

    public static string AxisName(string a) => a switch { "x" => "X", "y" => "Y", "z" => "Z", _ => a };

    /// <summary>Các mặt của mẫu (cache theo mã mẫu).</summary>
    private List<FamilyEditPlane> TemplatePlanes()
    {
        // The cache is keyed on the template id. A template that is missing or fails to parse is
        // cached as an empty list until the id changes.
        if (_tplPlanesFor == TemplateId) return _tplPlanes;
        var list = new List<FamilyEditPlane>();
        try
        {
            var tpl = EvnovikTemplates.Get(TemplateId);
            if (tpl != null && JsonNode.Parse(tpl.Json) is JsonObject o && o["planes"] is JsonArray arr)
                foreach (var p in arr.OfType<JsonObject>())
                    list.Add(new FamilyEditPlane(S(p["id"]), S(p["name"]), S(p["axis"]), S(p["ref"]), true,
                        p["origin"] is JsonValue ov && ov.TryGetValue<bool>(out var isOrigin) && isOrigin,
                        S(p["driven"])));
        }
        catch { }
        _tplPlanesFor = TemplateId;
        _tplPlanes = list;
        return list;
    }
}
