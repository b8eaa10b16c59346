/*
 * Builds the property rows for a selected origin point (Internal Origin, Project Base Point or
 * Survey Point) from selection JSON and turns edits on those rows into coordinate changes. Rows
 * reads the selection into an Edit through ReadEdit, lays out info, number and button rows for
 * each point kind, and gives every non-info row a Commit callback bound to that Edit. Commit sends
 * buttons to the north window, the declare dialog or a reset, and number edits to ApplyAsync,
 * which converts between shown and internal positions through the project frame. Changes are
 * written by SetPoint or by committing a solved geo result, and failures show a warning.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using GalvoFen.ViewProps;

namespace GalvoFen.Coord;

/// <summary>
/// Bảng Properties của điểm gốc. Chỉnh thường, không qua bước xác nhận.
/// Ba điểm:
///   IO   Internal Origin: chỉ đọc.
///   PBP  Project Base Point: sửa toạ độ quốc gia hoặc Angle to True North là khai lại
///        hệ toạ độ quốc gia tại đây (hỏi xác nhận trước).
///   SP   Survey Point: sửa toạ độ quốc gia là dời SP. Chưa khai hệ toạ độ quốc gia
///        thì phải khai trước.
/// </summary>
public static class CoordPointProps
{
    const string GId = "Identity";
    const string GGeo = "Toạ độ quốc gia";
    const string GDir = "Hướng";
    const string GPos = "Vị trí trong dự án";
    const string GCmd = "Lệnh";
    const string Title = "Điểm gốc";

    /// <summary>
    /// Returns the string at key k, or an empty string when e is not an object, the key is absent,
    /// or the value is not a JSON string; every text field of Edit comes through here.
    /// </summary>
    static string S(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";

    /// <summary>
    /// Returns the number at key k, or null when it is absent, not a JSON number, unreadable as a
    /// double or not finite, so callers test presence with a pattern match.
    /// </summary>
    static double? N(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number
        && p.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;

    /// <summary>Selection đang nhắm điểm gốc.</summary>
    public static bool Is(JsonElement edit) => S(edit, "src") == "coord";

    /// <summary>Một điểm gốc đọc từ selection.</summary>
    internal sealed class Edit
    {
        public string Id = "";
        public string Source = "";
        /// <summary>
        /// Any Id other than pbp or sp displays as Internal Origin, though ReadEdit only produces
        /// the three known ids.
        /// </summary>
        public string Name => Id == "pbp" ? "Project Base Point" : Id == "sp" ? "Survey Point" : "Internal Origin";
        /// <summary>
        /// Stays null unless the selection carried at least three entries whose first three are all
        /// finite numbers; position rows and position edits are skipped when null.
        /// </summary>
        public double[] S;                 // toạ độ dự án, internal
        /// <summary>
        /// Null means the national system is not declared yet; Rows, ApplyAsync and Shown all
        /// branch on this.
        /// </summary>
        public CoordNorthGeo Geo;          // toạ độ quốc gia
        public double? Atn;                // Angle to True North, độ
        public System.Collections.Generic.List<string> Axes; // hai trục giao tại điểm
        public string AtnText = "", AtnDir = "", TnSource = "", GeoName = "", GeoSource = "";
    }

    /// <summary>Selection đang nhắm điểm gốc: đọc từ data CS.</summary>
    internal static Edit ReadEdit(JsonElement e)
    {
        // Null signals that the selection is not an origin point: src must be coord, kind must be
        // origin, and id must be one of io, pbp or sp.
        if (!Is(e) || S(e, "kind") != "origin") return null;
        var id = S(e, "id");
        if (id != "io" && id != "pbp" && id != "sp") return null;
        var ed = new Edit
        {
            Id = id,
            Source = S(e, "source"), AtnText = S(e, "atnText"), AtnDir = S(e, "atnDir"),
            TnSource = S(e, "tnSource"), GeoName = S(e, "geoName"), GeoSource = S(e, "geoSource"),
            Atn = N(e, "atn"),
        };
        if (e.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.Array && s.GetArrayLength() >= 3)
        {
            // Non-numeric entries map to NaN, so one bad value fails the finite check below and
            // leaves S null; entries past the third are ignored.
            var v = s.EnumerateArray().Take(3).Select(x =>
                x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d) ? d : double.NaN).ToArray();
            if (v.All(double.IsFinite)) ed.S = v;
        }
        if (e.TryGetProperty("geo", out var geo) && geo.ValueKind == JsonValueKind.Object)
        {
            double? n = N(geo, "n"), ea = N(geo, "e"), h = N(geo, "h");
            // Both n and e are required for Geo to exist; a missing height becomes 0.
            if (n is double gn && ea is double ge) ed.Geo = new CoordNorthGeo { N = gn, E = ge, H = h ?? 0 };
        }
        if (e.TryGetProperty("axes", out var ax) && ax.ValueKind == JsonValueKind.Array)
        {
            // Blank and non-string names are dropped before taking two, so ["A", "", "3"] yields A
            // and 3.
            var axes = ax.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString() ?? "").Where(x => x.Trim() != "").Take(2).ToList();
            if (axes.Count == 2) ed.Axes = axes;
        }
        return ed;
    }

    /// <summary>Một dòng số của điểm.</summary>
    static ViewPropRow Num(string g, string k, string n, string v, bool dis, string tip, string unit = "") =>
        new() { Group = g, Key = k, Name = n, Kind = "num", Tip = tip, Unit = unit, Text = v, Disabled = dis };

    static string F3(double v) => CoordText.F(v, 3);

    /// <summary>
    /// PBP nhập vị trí đo từ Internal Origin; các điểm khác nhập theo Project Base Point.
    /// </summary>
    static bool FromIo(Edit ed) => ed.Id == "pbp";

    /// <summary>
    /// PBP positions are shown relative to Internal Origin and other points relative to PBP, with
    /// the matching height subtracted; for example, s[2] of 12.5 with PbpZ 2 shows Z 10.5.
    /// </summary>
    static double[] ToShow(Edit ed, double[] s)
    {
        var pf = CoordFrameService.Instance.ProjFrame;
        if (FromIo(ed)) { var (sx, sy) = pf.ToInternal(s[0], s[1]); return new[] { sx, sy, s[2] - pf.IoZ }; }
        var (x, y) = pf.ToPbp(s[0], s[1]);
        return new[] { x, y, s[2] - pf.PbpZ };
    }

    /// <summary>
    /// Inverse of ToShow: ApplyAsync converts to shown values, replaces one axis and converts back
    /// here, so the two untouched axes survive the round trip.
    /// </summary>
    static double[] FromShow(Edit ed, double[] p)
    {
        var pf = CoordFrameService.Instance.ProjFrame;
        if (FromIo(ed)) { var (ix, iy) = pf.FromInternal(p[0], p[1]); return new[] { ix, iy, p[2] + pf.IoZ }; }
        var (px, py) = pf.FromPbp(p[0], p[1]);
        return new[] { px, py, p[2] + pf.PbpZ };
    }

    static string PosName(Edit ed, string axis) => axis + (FromIo(ed) ? " từ Internal Origin (m)" : " dự án (m)");

    /// <summary>Các dòng Properties của điểm gốc đang chọn.</summary>
    public static (System.Collections.Generic.List<ViewPropRow> Rows, string Scope) Rows(JsonElement edit, JsonElement data)
    {
        var ed = ReadEdit(edit);
        if (ed == null) return (null, "");
        var L = new System.Collections.Generic.List<ViewPropRow>();
        // Geo being present counts as the national system being declared, which switches labels,
        // tips, values and whether SP rows can be edited.
        var declared = ed.Geo != null;
        L.Add(ViewPropRow.Info(GId, "kind", "Loại", Title));
        L.Add(ViewPropRow.Info(GId, "name", "Tên", ed.Name));
        L.Add(ViewPropRow.Info(GId, "at", ed.Id == "io" ? "Theo" : "Đặt tại", AtText(ed)));
        L.Add(ViewPropRow.Info(GGeo, "sys", "Hệ toạ độ", declared ? (string.IsNullOrWhiteSpace(ed.GeoName) ? "Hệ toạ độ quốc gia của dự án" : ed.GeoName) : "Chưa khai"));
        var gn = declared ? F3(ed.Geo.N) : "";
        var ge = declared ? F3(ed.Geo.E) : "";
        var gh = declared ? F3(ed.Geo.H) : "";
        // IO rows are all info rows, so none of them receives a Commit callback below.
        if (ed.Id == "io")
        {
            // IO chỉ đọc: toạ độ quốc gia hiện khi đã khai.
            if (declared)
            {
                L.Add(ViewPropRow.Info(GGeo, "n", "N/S (m)", gn));
                L.Add(ViewPropRow.Info(GGeo, "e", "E/W (m)", ge));
                L.Add(ViewPropRow.Info(GGeo, "h", "Cao độ (m)", gh));
            }
            if (ed.S != null)
            {
                var io = ToShow(ed, ed.S);
                L.Add(ViewPropRow.Info(GPos, "x", "X dự án (m)", F3(io[0])));
                L.Add(ViewPropRow.Info(GPos, "y", "Y dự án (m)", F3(io[1])));
                L.Add(ViewPropRow.Info(GPos, "z", "Z dự án (m)", F3(io[2])));
            }
            L.Add(ViewPropRow.Info(GPos, "note", "Ghi chú", "Gốc nội bộ của mô hình chuẩn, không dời được"));
        }
        else if (ed.Id == "pbp")
        {
            var tip = declared ? "Sửa là khai lại hệ toạ độ quốc gia tại Project Base Point (Bắc thật giữ nguyên): mọi toạ độ quốc gia của dự án đổi theo" : "Nhập để khai hệ toạ độ quốc gia tại Project Base Point";
            L.Add(Num(GGeo, "n", "N/S (m)", gn, false, tip));
            L.Add(Num(GGeo, "e", "E/W (m)", ge, false, tip));
            L.Add(Num(GGeo, "h", "Cao độ (m)", gh, false, tip));
            L.Add(Num(GDir, "atn", "Angle to True North (°)", ed.Atn is double a ? CoordFrameWIN.Ang(a) : "", false,
                "Góc từ Bắc dự án tới Bắc thật, ngược chiều kim đồng hồ. Sửa là xoay hệ toạ độ quốc gia quanh Project Base Point"));
            if (!string.IsNullOrWhiteSpace(ed.AtnDir)) L.Add(ViewPropRow.Info(GDir, "dir", "Bắc thật", ed.AtnDir));
            AddPos(L, ed, "Dời Project Base Point: đo từ Internal Origin theo trục Bắc dự án (hệ toạ độ quốc gia giữ nguyên)");
            L.Add(ViewPropRow.Button(GCmd, "go.axes", "Đặt tại giao trục", "Mở...", "Tab Hướng Bắc, điểm gốc của cửa sổ Hệ toạ độ dự án: chọn 2 trục"));
            // The reset button is left out when PBP already sits at Internal Origin.
            if (ed.Source != "io") L.Add(ViewPropRow.Button(GCmd, "go.reset", "Trùng Internal Origin", "Về Internal Origin", "Project Base Point về gốc nội bộ của mô hình chuẩn"));
        }
        else
        {
            // SP: toạ độ quốc gia chỉ sửa được khi đã khai hệ toạ độ quốc gia.
            var tip = declared ? "Dời Survey Point tới chỗ có toạ độ quốc gia này (hệ toạ độ quốc gia giữ nguyên)" : "Chưa khai hệ toạ độ quốc gia: bấm Khai hệ tại điểm này";
            // SP national coordinate rows stay disabled until a system is declared; the declare
            // button is the way to declare one.
            L.Add(Num(GGeo, "n", "N/S (m)", gn, !declared, tip));
            L.Add(Num(GGeo, "e", "E/W (m)", ge, !declared, tip));
            L.Add(Num(GGeo, "h", "Cao độ (m)", gh, !declared, tip));
            AddPos(L, ed, "Dời Survey Point: toạ độ dự án theo Project Base Point (hệ toạ độ quốc gia giữ nguyên)");
            L.Add(ViewPropRow.Button(GCmd, "go.declare", "Khai hệ tại điểm này", "Khai...", "Nhập toạ độ quốc gia của Survey Point và Angle to True North để khai hệ toạ độ quốc gia của dự án"));
            if (ed.Source != "pbp") L.Add(ViewPropRow.Button(GCmd, "go.reset", "Trùng Project Base Point", "Về Project Base Point", "Survey Point về trùng Project Base Point"));
        }
        // Every editable row and button commits against this Edit snapshot, so each edit works
        // from the values read when Rows ran.
        foreach (var r in L)
            if (r.Kind != "info")
                r.Commit = (row, v) => Commit(ed, row, v);
        return (L, $"coord:{ed.Id}");
    }

    static void AddPos(System.Collections.Generic.List<ViewPropRow> L, Edit ed, string tip)
    {
        if (ed.S == null) return;
        var s = ToShow(ed, ed.S);
        L.Add(Num(GPos, "x", PosName(ed, "X"), F3(s[0]), false, tip));
        L.Add(Num(GPos, "y", PosName(ed, "Y"), F3(s[1]), false, tip));
        L.Add(Num(GPos, "z", PosName(ed, "Z"), F3(s[2]), false, tip));
    }

    static string AtText(Edit ed) => ed.Id switch
    {
        "io" => ed.Source switch
        {
            "IfcSite" => "Phép đặt IfcSite của mô hình chuẩn",
            "IfcBuilding" => "Phép đặt IfcBuilding của mô hình chuẩn",
            "file" => "Gốc file IFC của mô hình chuẩn",
            _ => "Chưa có mô hình chuẩn",
        },
        "pbp" => ed.Source switch
        {
            "io" => "Trùng Internal Origin",
            "axes" => ed.Axes != null && ed.Axes.Count == 2 ? $"Giao trục {ed.Axes[0]} x {ed.Axes[1]}" : "Giao trục",
            _ => "Đã dời",
        },
        _ => ed.Source == "pbp" ? "Trùng Project Base Point" : "Đã dời",
    };

    /// <summary>
    /// Non-string values are formatted with invariant culture, so 12.5 becomes "12.5".
    /// </summary>
    static string Text(object v) => v is string s ? s : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Prefers the active window as dialog owner and falls back to the main window, including when
    /// enumerating the windows throws.
    /// </summary>
    static Window OwnerWindow()
    {
        try
        {
            var w = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;
            return w;
        }
        catch { return Application.Current?.MainWindow; }
    }

    static void Warn(string text)
    {
        try { BTMessage.Show(OwnerWindow(), text, Title, MessageButtons.OK, MessageInfo.Warning); } catch { }
    }

    static bool Ask(string text)
    {
        // A failed prompt counts as No, so the change is not applied.
        try { return BTMessage.Show(OwnerWindow(), text, Title, MessageButtons.YesNo, MessageInfo.Question) == MessageResult.Yes; }
        catch { return false; }
    }

    /// <summary>Giá trị ô đang hiện.</summary>
    static string Shown(Edit ed, string key)
    {
        // Must produce the same text the row shows, because Commit treats identical text as no
        // change.
        if (key == "atn") return ed.Atn is double a ? CoordFrameWIN.Ang(a) : "";
        if (key is "x" or "y" or "z")
        {
            if (ed.S == null) return "";
            var p = ToShow(ed, ed.S);
            return F3(p[key == "x" ? 0 : key == "y" ? 1 : 2]);
        }
        if (ed.Geo == null) return "";
        return key switch { "n" => F3(ed.Geo.N), "e" => F3(ed.Geo.E), "h" => F3(ed.Geo.H), _ => "" };
    }

    static async Task Commit(Edit ed, ViewPropRow row, object v)
    {
        try
        {
            // Mấy nút điều hướng
            switch (row.Key)
            {
                // Button rows act and return without parsing a value; go.reset passes a null
                // position, which SetPoint writes as the default.
                case "go.axes": CoordFrameWIN.ShowNorth(OwnerWindow()); return;
                case "go.declare": await DeclareAsync(ed); return;
                case "go.reset":
                    if (!SetPoint(ed.Id, null, out var re)) Warn(re ?? "Không ghi được.");
                    return;
            }
            var shown = Shown(ed, row.Key);
            var txt = Text(v).Trim();
            // Committing unchanged text does nothing, so leaving a cell untouched never triggers a
            // solve or a confirmation.
            if (txt == shown) return;
            // Angle text goes through TryNum and coordinates through TryCoord; unparsable or
            // non-finite input puts the shown text back and warns.
            if (!(row.Key == "atn" ? CoordText.TryNum(txt, out var n) : CoordText.TryCoord(txt, out n)) || !double.IsFinite(n))
            { row.Text = shown; Warn("Số không hợp lệ: " + txt); return; }
            // A false result from ApplyAsync, including a declined confirmation, restores the row
            // text.
            if (!await ApplyAsync(ed, row.Key, n)) row.Text = shown;
        }
        catch (Exception ex) { try { App.WriteErrorLog("CoordPointProps.Commit " + row.Key, ex); } catch { } }
    }

    /// <summary>
    /// Sửa một ô. Ba hướng:
    ///   toạ độ: đặt lại vị trí điểm (Internal Origin không dời được);
    ///   toạ độ quốc gia của Survey Point: dời Survey Point tới đó;
    ///   toạ độ quốc gia hoặc Angle to True North của Project Base Point: khai lại hệ toạ độ quốc gia tại đó.
    /// </summary>
    static async Task<bool> ApplyAsync(Edit ed, string key, double v)
    {
        if (key is "x" or "y" or "z")
        {
            // Internal Origin never moves, and a point without a known position cannot be edited.
            if (ed.Id == "io" || ed.S == null) return false;
            var p = ToShow(ed, ed.S);
            // Example: PBP shown at (10, 5, 0) with y edited to 8 becomes (10, 8, 0) before
            // FromShow converts it back.
            p[key == "x" ? 0 : key == "y" ? 1 : 2] = v;
            var next = FromShow(ed, p);
            if (SetPoint(ed.Id, next, out var errp)) return true;
            Warn(errp ?? "Không ghi được.");
            return false;
        }
        if (ed.Id == "sp")
        {
            // An undeclared SP has no national coordinates to move to; its rows are disabled in
            // that case anyway.
            if (ed.Geo == null) return false;
            // The solver receives the edited value for one key and the current values for the
            // other two.
            var solved = await CoordNorthBridge.SolveAsync(new
            {
                kind = "spGeo",
                n = key == "n" ? v : ed.Geo.N, e = key == "e" ? v : ed.Geo.E, h = key == "h" ? v : ed.Geo.H,
            });
            if (!solved.Ok || solved.Sp == null) { Warn(solved.Reason ?? "Không dời được Survey Point."); return false; }
            if (SetPoint("sp", solved.Sp, out var err)) return true;
            Warn(err ?? "Không ghi được.");
            return false;
        }
        if (ed.Id != "pbp") return false;
        // With no declared system, any PBP national coordinate or angle edit opens the declare
        // dialog seeded with the edited key and value; returning false restores the row, while the
        // dialog commits its own result.
        if (ed.Geo == null)
        {
            // Chưa khai hệ toạ độ quốc gia: sửa Atn hay toạ độ quốc gia đều là khai tại đây.
            await DeclareAsync(ed, key, v);
            return false;
        }
        // atn stays null unless the angle itself was edited.
        var req = new
        {
            kind = "ptGeo", id = "pbp",
            n = key == "n" ? v : ed.Geo.N, e = key == "e" ? v : ed.Geo.E, h = key == "h" ? v : ed.Geo.H,
            atn = key == "atn" ? (double?)v : null,
        };
        var name = key == "atn" ? "Angle to True North" : key == "h" ? "cao độ quốc gia" : "toạ độ quốc gia";
        // PBP edits need a Yes in this confirmation first; a No returns false.
        if (!Ask($"Đổi {name} của Project Base Point?\n\n"
            + $"Hệ toạ độ quốc gia của dự án khai lại tại Project Base Point: mọi toạ độ quốc gia (Bắc, Đông, cao độ), "
            + $"{(key == "atn" ? "Bắc thật, mũi tên Bắc, NavCube" : "toạ độ ghi trên bản vẽ")} đổi theo. Mô hình đứng yên.")) return false;
        var solveOut = await CoordNorthBridge.SolveAsync(req);
        if (!solveOut.Ok || solveOut.Geo == null) { Warn(solveOut.Reason ?? "Không khai được hệ toạ độ quốc gia."); return false; }
        if (CoordFrameService.Instance.CommitGeo(solveOut.Geo, out var e)) return true;
        Warn(e ?? "Không ghi được.");
        return false;
    }

    /// <summary>Khai hệ toạ độ quốc gia tại điểm này. Có key/v khi xuất phát từ một ô sửa dở.</summary>
    static async Task DeclareAsync(Edit ed, string key = null, double? v = null)
    {
        if (ed.Id == "io") return;
        var win = new CoordPointDeclareWIN(ed.Name, ed.Geo, ed.Atn, key, v);
        var owner = OwnerWindow();
        // The dialog is owned only by a visible window; otherwise it is centered on screen.
        if (owner != null && owner.IsVisible) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (win.ShowDialog() != true) return;
        var solved = await CoordNorthBridge.SolveAsync(new { kind = "ptGeo", id = ed.Id, n = win.N, e = win.E, h = win.H, atn = win.Atn });
        if (!solved.Ok || solved.Geo == null) { Warn(solved.Reason ?? "Không khai được hệ toạ độ quốc gia."); return; }
        if (!CoordFrameService.Instance.CommitGeo(solved.Geo, out var err)) Warn(err ?? "Không ghi được.");
    }

    /// <summary>Ghi vị trí một điểm; null đưa điểm về mặc định. Id: "pbp", "sp" (điểm io không đổi được vị trí).</summary>
    static bool SetPoint(string id, double[] s, out string error)
    {
        // Edits the result of Clone on the stored north document, or a new CoordNorth when there
        // is none, and hands it to CommitNorth.
        var doc = CoordFrameService.Instance.Doc.North?.Clone() ?? new CoordNorth();
        if (id == "pbp")
        {
            // A null position and null source return the point to its default; ToArray keeps the
            // caller's array out of the document.
            doc.Pbp = s == null ? null : s.ToArray();
            doc.PbpSource = s == null ? null : "user";
            // Placing PBP by hand or resetting it drops the two-axis source.
            doc.PbpAxes = null;    // đã xếp tay, hết nguồn giao hai trục
        }
        else if (id == "sp")
        {
            doc.Sp = s == null ? null : s.ToArray();
            doc.SpSource = s == null ? null : "user";
        }
        else { error = null; return false; }
        doc.Normalize();
        return CoordFrameService.Instance.CommitNorth(doc, out error);
    }
}
