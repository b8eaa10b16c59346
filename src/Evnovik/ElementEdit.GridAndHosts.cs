namespace GalvoFen.Evnovik;

using System.Globalization;
using GalvoFen.Building;

/// <summary>Sửa cấu kiện BIM đã đặt trên bản dựng: tham số, hình dạng, vị trí.
/// Mọi lỗi trả thông điệp tiếng Việt hiển thị cho người dùng.</summary>
public static partial class ElementEdit
{
    // ---------------------------------------------------------------
    //  Trần nổi: thay ô thủ công. Dải tham số "lx,ly:L" nối ";".
    // ---------------------------------------------------------------

    /// <summary>Chuẩn hoá dải thay ô: "lx,ly:L" nối ";", xếp theo ly rồi lx;
    /// khoá trùng lấy chữ cuối; mục không khớp (kể cả "L") bị bỏ. Ra null khi
    /// quá GridCellsMax ô.</summary>
    public static string? NormGridCells(string? s, out int n)
    {
        var map = new Dictionary<(int, int), char>();
        foreach (var part in (s ?? "").Split(';'))
        {
            // Strip spaces and upper-case before matching, so " 1, 2 : s " is read as "1,2:S".
            string t = part.Replace(" ", "").Trim().ToUpperInvariant();
            if (t.Length == 0) continue;
            var m = GridCellRe.Match(t);
            if (!m.Success) continue;
            // A later entry for the same cell overwrites an earlier one: "1,1:L;1,1:S" keeps
            // "1,1:S".
            map[(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))] = m.Groups[3].Value[0];
        }
        // n is the count of distinct cells. It is set before the limit check, so the caller gets
        // it even when null is returned.
        n = map.Count;
        if (n > GridCellsMax) return null;
        // Sort numerically by ly then lx: "3,1:L;1,2:S;2,1:R" becomes "2,1:R;3,1:L;1,2:S".
        return string.Join(";", map.OrderBy(kv => kv.Key.Item2).ThenBy(kv => kv.Key.Item1).Select(kv =>
            kv.Key.Item1.ToString(CultureInfo.InvariantCulture) + ","
            + kv.Key.Item2.ToString(CultureInfo.InvariantCulture) + ":" + kv.Value));
    }

    /// <summary>Số ô thay thế theo kiểu (key L/S/R/O).</summary>
    public static Dictionary<char, int> GridCellCounts(string? s)
    {
        var r = new Dictionary<char, int> { ['L'] = 0, ['S'] = 0, ['R'] = 0, ['O'] = 0 };
        string? chuẩn = NormGridCells(s, out _);
        // An over-limit string counts as zero of every kind, not as a partial count.
        if (chuẩn == null) return r; // dải quá tải: không đếm
        foreach (string ô in chuẩn.Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (r.ContainsKey(ô[^1])) r[ô[^1]]++;
        return r;
    }

    /// <summary>Lưu gốc lưới mới cho các trần hệ ô (mẫu có vai trò lưới); trần
    /// đã có đúng gốc ấy thì bỏ qua. Ghi lặng một lần qua CommitQuiet; trả số
    /// trần được lưu, 0 khi không có gì đổi hoặc ghi không được.</summary>
    public static int StoreGridOrigins(IEnumerable<(string Id, GridAnchor? Anchor)> list)
    {
        ElementService svc = ElementService.Instance;
        ElementDoc đang = svc.Doc;
        ElementDoc? làm = null;
        int lưu = 0;
        foreach ((string id, GridAnchor? gốcMới) in list)
        {
            // Read from the working copy once it exists, so a repeated Id sees the origin set
            // earlier in the same call. A second entry with the same origin is then skipped.
            BimElement? e = (làm ?? đang).Get(id);
            if (e == null || !e.IsSketch || gốcMới == null) continue;
            int? vaiTrò = EvnovikTemplates.Get(e.Tpl)?.GridRoles.Count;
            if ((vaiTrò ?? 0) <= 0 || e.GridO == gốcMới) continue;
            // Clone only on the first real change, so a call that changes nothing writes nothing.
            làm ??= đang.Clone();
            làm.Set(e with { GridO = gốcMới });
            lưu++;
        }
        if (làm == null) return 0;                        // chưa có gì đổi: không ghi
        bool ghi = svc.CommitQuiet(làm, out _);
        // Stored ceilings are reported only when the quiet commit succeeds. A failed write returns
        // 0 even though entries were counted.
        return ghi ? lưu : 0;
    }

    /// <summary>Canh lại lưới hệ ô của một trần theo biên dạng đang có: xoá
    /// gốc lưới đã lưu, một bước hoàn tác.</summary>
    public static Result ResetGridOrigin(string id)
    {
        EnsureHooked();
        ElementDoc đang = ElementService.Instance.Doc;
        BimElement? e = đang.Get(id);
        if (e == null) return Result.Fail("Cấu kiện không còn trong dự án.");
        if (e.GridO == null)
            return Result.None("");                       // không có gốc để canh: yên lặng
        ElementDoc làm = đang.Clone();
        làm.Set(e with { GridO = null });
        string? loi = CommitStep(đang, làm, "Canh lại lưới trần");
        if (loi != null) return Result.Fail(loi);
        return new Result
        {
            Done = true,
            Ids = new List<string> { e.Id },
            Report = "Đã canh lại lưới trần theo biên dạng hiện tại. Ctrl+Z để hoàn tác."
        };
    }

    /// <summary>Đặt lại dải ô thay thế của một cấu kiện (thư viện phải khai
    /// <see cref="EvnovikFamily.GridRepKey"/>). Một bước hoàn tác qua
    /// <see cref="CommitStep"/>.</summary>
    public static Result SetGridCells(string id, string value, string label)
    {
        EnsureHooked();
        ElementDoc đang = ElementService.Instance.Doc;
        BimElement? e = đang.Get(id);
        if (e == null) return Result.Fail("Cấu kiện không còn trong dự án.");
        EvnovikFamily? fam = EvnovikLibrary.Instance.Get(e.Fam);
        if (fam == null) return Result.Fail("Dự án không còn thư viện của cấu kiện này.");
        string khóa = fam.GridRepKey;
        if (khóa.Length == 0)
            return Result.Fail("Trần này không phải trần nổi hệ ô: thư viện cần tham số kích thước ô và tham số ô thay thế theo đối tượng.");
        string? chuẩn = NormGridCells(value, out int n);
        if (chuẩn == null) return Result.Fail("Quá nhiều ô thay thế (tối đa " + N(GridCellsMax) + " ô).");
        string cũ = e.Inst.TryGetValue(khóa, out object? v)
            ? (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")
            : "";
        // Compare normalised forms so a reordering or spacing change, such as "2,1:L;1,1:S" versus
        // "1,1:S;2,1:L", is not recorded as an undo step.
        if (NormGridCells(cũ, out _) == chuẩn) return Result.None(""); // không đổi: yên lặng
        // Build a fresh ordinal dictionary so the current document's instance values stay
        // untouched until commit.
        var mới = new Dictionary<string, object>(e.Inst, StringComparer.Ordinal) { [khóa] = chuẩn };
        ElementDoc làm = đang.Clone();
        làm.Set(e with { Inst = mới });
        string? loi = CommitStep(đang, làm, string.IsNullOrWhiteSpace(label) ? "Thay ô trần" : label.Trim());
        if (loi != null) return Result.Fail(loi);
        return new Result { Done = true, Ids = new List<string> { e.Id } };
    }

    // ---------------------------------------------------------------
    //  Cấu kiện gắn tường: đặt trên tường thẳng, vị trí theo khoảng cách
    //  dọc trục tường chủ.
    // ---------------------------------------------------------------
    /// <summary>Chỉ tường thẳng nhận cấu kiện gắn tường.</summary>
    public static bool HostAccepts(EvnovikFamily f, BimElement host)
        => host.IsLine && !host.IsArc && string.Equals(host.Tpl, "wall", StringComparison.Ordinal)
            && f.Template?.Placement == "hosted";

    /// <summary>Đặt một cấu kiện gắn tường: kiểm thư viện, tường chủ, điểm đặt
    /// và cao độ đáy, rồi ghi một bước hoàn tác.</summary>
    public static Result PlaceHosted(HostedReq r)
    {
        EnsureHooked();
        EvnovikFamily? f = CheckFam(r.Fam, r.Type, out string? loi);
        if (f == null) return Result.Fail(loi!);
        string word = f.Template?.Word ?? "cấu kiện";
        if (f.Template?.Placement != "hosted") return Result.Fail("Thư viện này không đặt trên tường.");
        ElementDoc doc = ElementService.Instance.Doc;
        BimElement? host = doc.Get(r.Host);
        if (host == null) return Result.Fail("Không còn tường chủ để đặt " + word + ".");
        if (!HostAccepts(f, host)) return Result.Fail("Chỉ đặt " + word + " trên tường thẳng.");
        // Tol allows a click slightly past either end. The stored HostT is clamped back into [0,
        // PathLength].
        if (!double.IsFinite(r.T) || r.T < -Tol || r.T > host.PathLength + Tol)
            return Result.Fail("Điểm đặt nằm ngoài tường chủ.");
        // Sill offsets beyond ±1000 are rejected as implausible input.
        if (!double.IsFinite(r.Sill) || Math.Abs(r.Sill) > 1000)
            return Result.Fail("Cao độ đáy lỗ không hợp lệ.");
        ElementDoc work = doc.Clone();
        var e = new BimElement
        {
            Id = BimElement.NewId(), Tpl = f.Row.Tpl, Fam = f.FamilyId, Type = r.Type,
            X = R6(double.IsFinite(r.X) ? r.X : host.X),
            Y = R6(double.IsFinite(r.Y) ? r.Y : host.Y),
            Rot = host.Rot, Base = host.Base, BaseOff = Math.Round(r.Sill, 9),
            Host = host.Id, HostT = Math.Round(Math.Clamp(r.T, 0, host.PathLength), 9),
            Facing = r.Facing, Mirror = r.Mirror,
            Inst = new Dictionary<string, object>(StringComparer.Ordinal)
        };
        work.Set(e);
        loi = CommitStep(doc, work, "Đặt " + word);
        if (loi != null) return Result.Fail(loi);
        return new Result
        {
            Done = true,
            Ids = new List<string> { e.Id },
            Report = "Đã đặt 1 " + word + ". Ctrl+Z để hoàn tác."
        };
    }

    /// <summary>Điểm trên trục tường chủ: t = 0 là đầu đường, dương theo
    /// hướng đường. Trục suy ra từ tọa độ (hướng vẽ A→B), không tin Rot.</summary>
    internal static (double X, double Y) HostPoint(BimElement host, double t)
    {
        if (!host.IsLine) return (host.X, host.Y);
        // The axis comes from the two end coordinates, so t follows drawing direction A→B whatever
        // Rot holds.
        double dx = host.X2!.Value - host.X, dy = host.Y2!.Value - host.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // For a zero-length axis, return the start point instead of dividing by zero.
        return len < 1e-9 ? (host.X, host.Y)
            : (R6(host.X + dx / len * t), R6(host.Y + dy / len * t));
    }

    /// <summary>Biến đổi một cấu kiện gắn tường. Cùng tường chủ: chỉ nhận phép
    /// tịnh tiến, phần dọc trục dời điểm đặt (kẹp trong tường), Tz dời cao độ
    /// đáy. Sang tường chủ mới: giữ điểm đặt, phép đối xứng đảo Mirror. Trả null
    /// khi tường chủ không còn, là tường cong, hoặc phép biến đổi không giữ
    /// được cấu kiện trên tường.</summary>
    internal static BimElement? HostedXf(ElementDoc work, BimElement e, Xf f, string? newHost)
    {
        string hostId = newHost ?? e.Host;
        BimElement? host = work.Get(hostId);
        if (host == null || !host.IsLine || host.IsArc) return null;
        double t = e.HostT;
        double baseOff = e.BaseOff;
        bool facing = e.Facing;
        bool mirror = e.Mirror;
        if (newHost == null)
        {
            // The 2×2 part must be identity within 1e-9. Rotation, scaling or mirroring on the
            // same host rejects the whole transform.
            bool tịnhTiến = Math.Abs(f.A - 1) < 1e-9 && Math.Abs(f.B) < 1e-9
                && Math.Abs(f.C) < 1e-9 && Math.Abs(f.D - 1) < 1e-9;
            if (!tịnhTiến) return null;
            double dx = host.X2!.Value - host.X, dy = host.Y2!.Value - host.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return null;
            // Only the component of the move along the wall axis shifts the insert point. For a
            // wall from (0,0) to (4,0), Tx=1, Ty=3 adds 1 to t; the perpendicular 3 is dropped.
            t = Math.Clamp(t + (f.Tx * dx + f.Ty * dy) / len, 0, host.PathLength);
            baseOff += f.Tz;
        }
        else if (f.Reflect)
        {
            // On a new host the old HostT is reused as a distance from the new wall's start; only
            // a reflection changes anything, by toggling Mirror.
            mirror = !mirror;
        }
        // On a moved or copied host, a point past its end by more than Tol (as when placing) is
        // rejected; a smaller overshoot is clamped back to the end.
        if (newHost != null && t > host.PathLength + Tol) return null;
        t = Math.Min(t, host.PathLength);
        var p = HostPoint(host, t);
        // Position and rotation are always rebuilt from the host axis, and grid attachments are
        // dropped because the point now follows the wall, not a grid crossing.
        return e with
        {
            Host = hostId, HostT = Math.Round(t, 9), BaseOff = Math.Round(baseOff, 9),
            X = p.X, Y = p.Y, Rot = host.Rot, Facing = facing, Mirror = mirror,
            Grid = null, Grid2 = null
        };
    }

    // ---------------------------------------------------------------
    //  Nối giao từng cặp cấu kiện.
    // ---------------------------------------------------------------
    /// <summary>Sửa nối giao theo từng cặp cấu kiện. Mỗi cặp ghi ở THẺ Jo của
    /// cấu kiện có Id nhỏ hơn (mục ngược ở phía kia bị xoá); giá trị rỗng bỏ
    /// mục. Mọi cặp đi chung MỘT bước hoàn tác qua CommitStep.</summary>
    /// <param name="win">Tên cấu kiện thắng, dùng trong báo cáo khi đổi thứ tự nối.</param>
    /// <param name="lose">Tên cấu kiện thua.</param>
    public static Result SetJoins(IReadOnlyList<JoinChange> list, string cmd,
        string win = "", string lose = "")
    {
        ElementDoc doc = ElementService.Instance.Doc;
        ElementDoc work = doc.Clone();
        var changed = new List<string>();
        int applied = 0, skipped = 0;
        foreach (JoinChange ch in list ?? System.Array.Empty<JoinChange>())
        {
            string a = ch?.A ?? "", b = ch?.B ?? "", v = ch?.V ?? "";
            if (a.Length == 0 || b.Length == 0 || a == b || (v.Length > 0 && !BimElement.IsJoinValue(v))) { skipped++; continue; }
            // Each pair is stored from the side of the smaller Id, and "w"/"l" is relative to that
            // side, so swapping the ends must swap the value too. For example, A="b7", B="a1",
            // V="w" becomes key "b7" = "l" on "a1".
            if (string.CompareOrdinal(a, b) > 0) { (a, b) = (b, a); v = v == "w" ? "l" : v == "l" ? "w" : v; }
            BimElement? ea = work.Get(a), eb = work.Get(b);
            // Clearing a join only needs the owner element. Setting a value needs both ends to
            // exist.
            if (ea == null || (v.Length > 0 && eb == null)) { skipped++; continue; }
            bool cấu = false;
            // Remove any reversed entry on the larger-Id side first, so a pair never ends up
            // stored on both elements with possibly conflicting values.
            if (eb?.Jo != null && eb.Jo.ContainsKey(a)) { var c = new Dictionary<string, string>(eb.Jo, StringComparer.Ordinal); c.Remove(a); work.Set(eb with { Jo = c.Count > 0 ? c : null }); cấu = true; }
            var m = ea.Jo != null ? new Dictionary<string, string>(ea.Jo, StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal);
            if (v.Length == 0) cấu |= m.Remove(b);
            else if (!m.TryGetValue(b, out string? old) || old != v) { m[b] = v; cấu = true; }
            // An unchanged pair counts as neither applied nor skipped. A list of only no-op pairs
            // therefore reports "no change" rather than failure.
            if (!cấu) continue;
            work.Set(ea with { Jo = m.Count > 0 ? m : null });
            applied++;
            if (!changed.Contains(a)) changed.Add(a);
            if (!changed.Contains(b)) changed.Add(b);
        }
        if (applied == 0)
        {
            // This fails only when every entry was skipped. An empty or null list gives skipped =
            // 0 = count, so it falls through to the no-change result.
            return skipped >= 1 && skipped == (list?.Count ?? 0)
                ? Result.Fail("Cấu kiện cần nối giao không còn trong dự án.")
                : Result.None("Không có gì thay đổi về nối giao.");
        }
        // A single pair is worded as "2 elements"; several pairs are counted as pairs.
        string f = applied > 1 ? N(applied) + " cặp cấu kiện" : "2 cấu kiện";
        string label = cmd switch
        {
            "off" => "Bỏ nối " + f,
            "on" => "Nối lại " + f,
            "switch" => "Đổi thứ tự nối",
            _ => "Sửa nối giao " + f
        };
        string? loi = CommitStep(doc, work, label);
        if (loi != null) return Result.Fail(loi);
        string rep = cmd switch
        {
            "off" => "Đã bỏ nối " + f + ": chỗ chồng nhau tính ở cả hai, ván khuôn mặt tiếp giáp tính đủ. Ctrl+Z để hoàn tác.",
            "on" => "Đã nối lại " + f + " theo bảng ưu tiên Móng > Vách > Cột > Dầm > Sàn. Ctrl+Z để hoàn tác.",
            "switch" => (win.Length > 0 && lose.Length > 0
                ? "Đã đổi thứ tự nối: " + win + " trừ phần giao của " + lose + "."
                : "Đã đổi thứ tự nối 2 cấu kiện.") + " Ctrl+Z để hoàn tác.",
            _ => "Đã sửa nối giao " + f + ". Ctrl+Z để hoàn tác."
        };
        return new Result
        {
            Done = true,
            Ids = changed,
            Skipped = skipped,
            Report = rep
        };
    }

    /// <summary>Gỡ mọi mục nối giao trỏ tới các cấu kiện bị xoá.</summary>
    internal static void DropJoinsTo(ElementDoc work, ICollection<string> gone)
    {
        if (gone.Count == 0) return;
        // Reuse the caller's set as given. Otherwise build an ordinal set for fast lookups.
        ISet<string> set = gone as ISet<string> ?? new HashSet<string>(gone, StringComparer.Ordinal);
        // Materialise the list first, because work.Set changes the collection being scanned.
        foreach (BimElement e in work.All.Where(e => e.Jo != null && e.Jo.Keys.Any(set.Contains)).ToList())
        {
            Dictionary<string, string> m = e.Jo!.Where(kv => !set.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            // An emptied join map is stored as null, the same as in SetJoins.
            work.Set(e with { Jo = m.Count > 0 ? m : null });
        }
    }

    // ---------------------------------------------------------------
    //  Cấu kiện đặt bằng 2 điểm (tường, dầm...).
    // ---------------------------------------------------------------
    /// <summary>Căn ngang lưu được; "center" và giá trị lạ lưu là "".</summary>
    public static string NormYJust(string? s)
        => s is "left" or "right" or "core" or "coreL" or "coreR" ? s : "";

    /// <summary>Giá trị căn ngang hợp lệ, kể cả "center".</summary>
    public static bool IsYJust(string? s)
        => s is "center" or "left" or "right" or "core" or "coreL" or "coreR";

    /// <summary>Căn ngang khi đảo chiều đường: trái ↔ phải.</summary>
    public static string FlipYJust(string? s) => s switch
    {
        "left" => "right",
        "right" => "left",
        "coreL" => "coreR",
        "coreR" => "coreL",
        _ => s ?? ""
    };

    /// <summary>Căn đứng lưu được; giá trị mặc định và giá trị lạ lưu là "".</summary>
    public static string NormZJust(string? s, string def = "top")
        => s is "top" or "center" or "bottom" && s != def ? s : "";

    /// <summary>
    /// The line's direction from A to B, in degrees, normalised by NormDeg.
    /// </summary>
    private static double Deg(double dx, double dy)
        => NormDeg(Math.Atan2(dy, dx) * 180 / Math.PI);

    /// <summary>Bắt đầu đường vào giao điểm lưới: giao điểm của cặp lưới cho
    /// sẵn nếu trùng điểm bấm, rồi giao điểm lưới tại điểm bấm; không có thì
    /// giữ tọa độ, không gắn lưới.</summary>
    private static (double X, double Y, IReadOnlyList<string>? Grid) SnapEnd(
        BuildingDoc b, IReadOnlyList<string>? grid, double x, double y)
    {
        (double, double)? cross = grid == null || grid.Count != 2 ? null : CrossOf(b, grid, false);
        // The caller's grid pair wins only when its crossing lies within Tol of the clicked point.
        // Otherwise the grid at the point is tried.
        if (cross.HasValue && Dist(cross.Value.Item1, cross.Value.Item2, x, y) < Tol)
            return (cross.Value.Item1, cross.Value.Item2, new List<string>(grid!));
        IReadOnlyList<string>? near = GridAt(b, x, y);
        (double, double)? nearCross = CrossOf(b, near, false);
        if (near != null && nearCross.HasValue)
            return (nearCross.Value.Item1, nearCross.Value.Item2, new List<string>(near));
        // An unsnapped end keeps its own coordinates, rounded to 6 decimals, and no grid
        // reference.
        return (R6(x), R6(y), null);
    }

    private static BimElement NewLine(EvnovikFamily f, string type, double ax, double ay, double bx, double by,
        string bas, double bo, IReadOnlyList<string>? ga, IReadOnlyList<string>? gb, string? yj, string? zj,
        string top = "", double to = 0, double bulge = 0, double za = 0, double zb = 0, double uh = 0)
        => new BimElement
        {
            Id = BimElement.NewId(), Tpl = f.Row.Tpl, Fam = f.FamilyId, Type = type,
            X = R6(ax), Y = R6(ay), X2 = R6(bx), Y2 = R6(by), Rot = Deg(bx - ax, by - ay),
            Base = bas, BaseOff = Math.Round(bo, 9),
            Top = top, TopOff = top.Length > 0 ? Math.Round(to, 9) : 0,
            Grid = ga == null ? null : new List<string>(ga),
            Grid2 = gb == null ? null : new List<string>(gb),
            YJust = NormYJust(yj), ZJust = NormZJust(zj, f.Template?.ZJustDefault ?? "top"),
            Bulge = NormBulge(bulge),
            ZA = (f.Template?.Slope ?? false) ? Math.Round(za, 9) : 0,
            ZB = (f.Template?.Slope ?? false) ? Math.Round(zb, 9) : 0,
            Inst = UnconnInst(f, top, uh)
        };

    /// <summary>Chiều cao không nối tầng đỉnh: ghi vào tham số chiều cao của
    /// cấu kiện khi không có tầng đỉnh và tham số là độ dài sửa được.</summary>
    private static Dictionary<string, object> UnconnInst(EvnovikFamily f, string top, double uh)
    {
        var inst = new Dictionary<string, object>(StringComparer.Ordinal);
        string key = f.Template?.HeightParam ?? "";
        // A top level means height comes from levels, so the unconnected height is ignored. So is
        // a non-finite or too-small value.
        if (top.Length > 0 || key.Length == 0 || !double.IsFinite(uh) || uh < MinLength) return inst;
        EvnovikParam? p = f.Param(key);
        // Write only an editable instance length parameter. Type or computed parameters keep their
        // own values.
        if (p == null || p.IsType || p.IsComputed || p.Data != "length") return inst;
        inst[key] = Math.Round(uh, 9);
        return inst;
    }

    /// <summary>Độ phồng cung; 0 khi thẳng hoặc không hợp lệ.</summary>
    public static double NormBulge(double b)
        => !double.IsFinite(b) || !(Math.Abs(b) > 1e-9) ? 0 : Math.Round(b, 12);

    /// <summary>Kiểm cung của đường: null khi hợp lệ, không thì lời báo.</summary>
    public static string? CheckArc(double chord, double bulge, string word)
    {
        if (!double.IsFinite(bulge)) return "Cung không hợp lệ.";
        // A bulge above 50 means an arc angle very close to 360°.
        if (Math.Abs(bulge) > 50) return "Cung gần kín cả vòng tròn: vẽ thành 2 cung.";
        if (Math.Abs(bulge) > 1e-9)
        {
            // Bulge is the tangent of a quarter of the arc angle. The radius follows from chord
            // and angle: bulge 1 gives 180°, so the radius is half the chord.
            double góc = 4 * Math.Atan(Math.Abs(bulge));
            // The negated comparison also rejects a NaN radius.
            if (!(chord / (2 * Math.Sin(góc / 2)) >= MinLength))
                return "Bán kính cung của " + word + " nhỏ hơn 50 mm.";
        }
        return null;
    }

    private static bool IsLineFam(EvnovikFamily f) => f.Template?.Placement == "line";

    /// <summary>Kiểm tầng đỉnh của cấu kiện đường: null khi hợp lệ; topOut là
    /// tầng đỉnh được lưu ("" khi mẫu không có tham số chiều cao).</summary>
    public static string? CheckLineTop(EvnovikTemplate? t, BuildingDoc b, string bas, double bo,
        string? top, double to, out string topOut)
    {
        topOut = "";
        // With no top level, or a template without a height parameter, topOut stays "" and the
        // input is accepted.
        if (string.IsNullOrEmpty(top) || t == null || t.HeightParam.Length == 0) return null;
        BuildingLevel? đỉnh = b.Levels.FirstOrDefault(l => l.Id == top);
        if (đỉnh == null) return "Không có tầng này: chọn lại " + t.BuiltinName("topLevel", "Tầng đỉnh") + ".";
        BuildingLevel? chân = b.Levels.FirstOrDefault(l => l.Id == bas);
        // The height check runs only when the base level is found. It compares absolute elevations
        // including both offsets.
        if (chân != null && đỉnh.Elev + to - (chân.Elev + bo) < MinLength)
            return t.BuiltinName("topLevel", "Tầng đỉnh") + " cộng " + t.BuiltinName("topOffset", "Dời đỉnh")
                + " phải cao hơn chân " + t.Word + " ít nhất 50 mm.";
        topOut = top;
        return null;
    }

    private static string RefName(EvnovikFamily f)
        => f.Template?.BuiltinName("baseLevel", "Tầng tham chiếu") ?? "Tầng tham chiếu";

    /// <summary>Đặt một cấu kiện bằng 2 điểm: hai đầu bắt vào giao điểm lưới,
    /// kiểm tầng, độ dài, cung và cao độ hai đầu, rồi ghi một bước hoàn tác.</summary>
    public static Result PlaceLine(LineReq r)
    {
        EnsureHooked();
        EvnovikFamily? f = CheckFam(r.Fam, r.Type, out string? loi);
        if (f == null) return Result.Fail(loi!);
        string word = f.Template?.Word ?? "cấu kiện";
        if (!IsLineFam(f)) return Result.Fail("Thư viện " + f.Row.Name + " không đặt bằng 2 điểm.");
        if (!double.IsFinite(r.X) || !double.IsFinite(r.Y) || !double.IsFinite(r.X2) || !double.IsFinite(r.Y2))
            return Result.Fail("Điểm đặt không hợp lệ.");
        BuildingDoc bdoc = BuildingService.Instance.Doc;
        if (!bdoc.Levels.Any(l => l.Id == r.Base))
            return Result.Fail("Không có tầng này: chọn lại " + RefName(f) + " ở bảng Properties.");
        // Snap both ends before measuring, so the length and arc checks use the final snapped
        // points.
        var a = SnapEnd(bdoc, r.Grid, r.X, r.Y);
        var b = SnapEnd(bdoc, r.Grid2, r.X2, r.Y2);
        double chord = Dist(a.X, a.Y, b.X, b.Y);
        if (chord < MinLength) return Result.Fail(Cap(word) + " ngắn hơn 50 mm: bấm đầu B xa đầu A hơn.");
        string? topLoi = CheckLineTop(f.Template, bdoc, r.Base, r.BaseOff, r.Top, r.TopOff, out string top);
        if (topLoi != null) return Result.Fail(topLoi);
        string? cungLoi = CheckArc(chord, r.Bulge, word);
        if (cungLoi != null) return Result.Fail(cungLoi);
        if (!double.IsFinite(r.ZA) || !double.IsFinite(r.ZB))
            return Result.Fail("Cao độ đầu A, đầu B không hợp lệ.");
        BimElement e = NewLine(f, r.Type, a.X, a.Y, b.X, b.Y, r.Base, r.BaseOff, a.Grid, b.Grid,
            r.YJust, r.ZJust, top, r.TopOff, r.Bulge, r.ZA, r.ZB, r.UnconnH);
        ElementDoc doc = ElementService.Instance.Doc;
        ElementDoc work = doc.Clone();
        work.Set(e);
        loi = CommitStep(doc, work, "Đặt " + word);
        if (loi != null) return Result.Fail(loi);
        return new Result
        {
            Done = true,
            Ids = new List<string> { e.Id },
            Report = "Đã đặt 1 " + word + ". Ctrl+Z để hoàn tác."
        };
    }
}
