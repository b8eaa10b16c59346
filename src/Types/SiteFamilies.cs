/*
 * Defines ten site families (fence, temporary road, gate, LED board, 3D text, water pipe, drain
 * pipe, channel, power cable and electrical cabinet) as FamilyDef objects. Each family carries its
 * parameter list, its system types and its naming, summary and info callbacks. Each Fix callback
 * writes a value dictionary into a throw-away scene host, which is a two-point route, a two-point
 * road or a parametric site item, and reads the fields back, so type values pass through the
 * host's own normalization. Make builds the system types from presets once, while the static
 * properties at the end are initialized in declaration order. Helper pairs turn colours, paint
 * bands and road layers into editable text and back, and the route helpers map route kinds to
 * families and system type ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvoFen.Anim4D;

namespace GalvoFen.Types
{
    /// <summary>Các Family công trường: hàng rào, cổng, đường tạm, bảng LED, chữ 3D, ống cấp nước, ống thoát nước, mương, cáp điện, tủ điện. Các tham số đưa vào bảng Properties của Types.</summary>
    public static class SiteFamilies
    {
        /// <summary>
        /// Family ids. They are used as TypeDef.Family and inside every system type id that SysId
        /// builds. Cable also serves as the key of the cable-type parameter in BuildCable.
        /// </summary>
        public const string Fence = "fence";
        public const string Road = "road";
        public const string Gate = "gate";
        public const string Led = "ledboard";
        public const string Text = "text3d";
        public const string Water = "pipewater";
        public const string Drain = "pipedrain";
        public const string Channel = "channel";
        public const string Cable = "cable";
        public const string Elec = "elec";
        /// <summary>
        /// Display group names passed to Make. Fence and gate share FenceGroup, and the four route
        /// utilities and the cabinet share UtilGroup. LED board and 3D text pass a literal group
        /// name in their builders instead.
        /// </summary>
        public const string FenceGroup = "Hàng rào, cổng";
        public const string RoadGroup = "Giao thông tạm";
        public const string UtilGroup = "Điện nước, tiện ích";

        /// <summary>
        /// Maps a family id to its built FamilyDef. Any other id, null included, falls to the
        /// discard arm and returns null, so callers must check the result.
        /// </summary>
        public static FamilyDef Get(string id) => id switch
        {
            Fence => FenceFamily,
            Road => RoadFamily,
            Gate => GateFamily,
            Led => LedFamily,
            Text => TextFamily,
            Water => WaterFamily,
            Drain => DrainFamily,
            Channel => ChannelFamily,
            Cable => CableFamily,
            Elec => ElecFamily,
            _ => null
        };

        /// <summary>
        /// True for the same ten ids that Get resolves, and false otherwise.
        /// </summary>
        public static bool Is(string id) => id switch { Fence or Cable or Road or Gate or Elec or Led or Text or Water or Drain or Channel => true, _ => false };
        /// <summary>
        /// Only gate, LED board, 3D text and cabinet are placed as parametric items. Fence, road
        /// and the route utilities return null here and in ParamKindOf.
        /// </summary>
        public static FamilyDef OfParam(string kind) => kind switch { Gate => GateFamily, Led => LedFamily, Text => TextFamily, Elec => ElecFamily, _ => null };
        /// <summary>
        /// For the four parametric families the parameter-doc kind is the family id itself, so
        /// "gate" maps to "gate". PlaceLib uses a null result to refuse placing a type.
        /// </summary>
        public static string ParamKindOf(string family) => family switch { Gate => Gate, Led => Led, Text => Text, Elec => Elec, _ => null };
        /// <summary>
        /// Null-safe test against FenceKinds, the non-utility route types. RouteFamilyId and
        /// RouteKindOfType use it to tell fence kinds from every other kind.
        /// </summary>
        public static bool IsFenceKind(string kind) => kind != null && FenceKinds.Any(k => k.Id == kind);
        /// <summary>
        /// Builds a system type id, so SysId("fence", "ton") gives "sys.fence.ton". Make,
        /// DefaultTypeId and SysTypeOfKind all go through it, so their keys must agree.
        /// </summary>
        public static string SysId(string family, string key) => "sys." + family + "." + key;

        // ===== Đọc giá trị, làm tròn khi hiển thị =====
        private static string KindIn(IReadOnlyDictionary<string, object> v, string def) => v.TryGetValue("kind", out var o) && o is string s && s.Length > 0 ? s : def;
        /// <summary>
        /// Reads a number only when the stored object is a boxed double. A boxed int or a string
        /// such as "2.4" fails the pattern and the default is used, so numbers must be stored as
        /// double.
        /// </summary>
        private static double Dv(IReadOnlyDictionary<string, object> v, string k, double def) => v.TryGetValue(k, out var o) && o is double d ? d : def;
        /// <summary>
        /// Returns null both when the key is missing and when the value is not a string.
        /// </summary>
        private static string Sv(IReadOnlyDictionary<string, object> v, string k) => v.TryGetValue(k, out var o) ? o as string : null;
        /// <summary>
        /// Like Dv, a value of any type other than bool falls back to the default.
        /// </summary>
        private static bool Bv(IReadOnlyDictionary<string, object> v, string k, bool def) => v.TryGetValue(k, out var o) && o is bool b ? b : def;
        /// <summary>
        /// Rounds first, then formats with '#' digits, so trailing zeros drop and vi-VN gives a
        /// decimal comma. F(2.456) is "2,46", F(2.4) is "2,4" and F(3, 0) is "3". Math.Round uses
        /// banker's rounding by default, so F(2.125) is "2,12".
        /// </summary>
        private static string F(double v, int dec = 2) { var r = Math.Round(v, dec); return r.ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn); }
        /// <summary>
        /// Vietnamese culture shared by F, N and every ToLower call. Number formatting and
        /// lower-casing of names therefore follow Vietnamese rules whatever the machine culture is.
        /// </summary>
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        // ===== Ô tham số =====
        private static ParamDef Num(string key, string name, string group, double? def, double min, double max, string unit = "m", string tip = "", Func<IReadOnlyDictionary<string, object>, bool> when = null)
            => new()
            {
                Key = key,
                Name = name,
                Group = group,
                Kind = ParamKind.Num,
                IsType = true,
                Explicit = def != null,
                Auto = def == null,
                Def = def,
                Min = min,
                Max = max,
                Unit = unit,
                Tip = tip,
                When = when
            };

        /// <summary>
        /// Choice parameter. Unlike Num and Col it never sets Auto, and expl alone decides
        /// Explicit. Fence frame and net and gate postKind and foot pass false there.
        /// </summary>
        private static ParamDef Opt(string key, string name, string group, string def, IEnumerable<(string, string)> opts, string tip = "", Func<IReadOnlyDictionary<string, object>, bool> when = null, bool expl = true)
            => new()
            {
                Key = key,
                Name = name,
                Group = group,
                Kind = ParamKind.Choice,
                IsType = true,
                Explicit = expl,
                Def = def,
                Options = opts.Select(o => new ParamOption(o.Item1, o.Item2)).ToList(),
                Tip = tip,
                When = when
            };

        /// <summary>
        /// Bool parameter, always Explicit, with a plain bool default.
        /// </summary>
        private static ParamDef Flag(string key, string name, string group, bool def, string tip = "", Func<IReadOnlyDictionary<string, object>, bool> when = null)
            => new()
            {
                Key = key,
                Name = name,
                Group = group,
                Kind = ParamKind.Bool,
                IsType = true,
                Explicit = true,
                Def = def,
                Tip = tip,
                When = when
            };

        /// <summary>
        /// Free-text parameter, always Explicit; the cabinet model and the cable type use it.
        /// </summary>
        private static ParamDef Word(string key, string name, string group, string def, string tip = "", Func<IReadOnlyDictionary<string, object>, bool> when = null)
            => new()
            {
                Key = key,
                Name = name,
                Group = group,
                Kind = ParamKind.Text,
                IsType = true,
                Explicit = true,
                Def = def,
                Tip = tip,
                When = when
            };

        /// <summary>
        /// Colour parameter stored as text, shown through ColorText and parsed by ReadColor. A null
        /// default makes it Auto and appends a note to the tip that blank means the default colour.
        /// AutoColor takes the given auto function first, else a constant function returning def,
        /// else null. The fence colour follows the kind's PanelColor, while a gate frame colour
        /// just returns its fixed hex.
        /// </summary>
        private static ParamDef Col(string key, string name, string group, string def, string tip = "", Func<IReadOnlyDictionary<string, object>, bool> when = null, Func<IReadOnlyDictionary<string, object>, string> auto = null)
            => new()
            {
                Key = key,
                Name = name,
                Group = group,
                Kind = ParamKind.Text,
                IsType = true,
                Explicit = def != null,
                Auto = def == null,
                Def = def,
                Tip = (tip + (def == null ? " Để trống: màu mặc định." : "")).Trim(),
                When = when,
                Show = ColorText,
                Read = ReadColor,
                IsColor = true,
                AutoColor = auto ?? (def == null ? null : new Func<IReadOnlyDictionary<string, object>, string>(_ => def))
            };

        /// <summary>
        /// Text parameter whose Choices come from SiteTextOutline.FontNames. The tip is fixed, so
        /// callers pass none.
        /// </summary>
        private static ParamDef Font(string key, string name, string group, string def, Func<IReadOnlyDictionary<string, object>, bool> when = null)
            => new()
            {
                Key = key,
                Name = name,
                Group = group,
                Kind = ParamKind.Text,
                IsType = true,
                Explicit = true,
                Def = def,
                When = when,
                Tip = "Phông đã cài trên máy. Bản quyền phông dùng cho quảng cáo do người dùng tự bảo đảm.",
                Choices = SiteTextOutline.FontNames
            };

        // ===== Dựng Family và các loại hệ thống =====
        private static FamilyDef Make(string id, string name, string group, string label, List<ParamDef> ps, Func<IReadOnlyDictionary<string, object>, Dictionary<string, object>> fix,
            IEnumerable<(string, Dictionary<string, object>)> sys, string defKey, Func<IReadOnlyDictionary<string, object>, string> autoName, Func<IReadOnlyDictionary<string, object>, string> summary,
            Func<IReadOnlyDictionary<string, object>, IEnumerable<(string, string)>> info, Func<string, string> sysName = null, TypeDraw preview = null)
        {
            // Interim FamilyDef without system types. It lets the presets go through Fixed before
            // the final definition, which holds those types, is created.
            var probe = new FamilyDef { Id = id, Name = name, Group = group, TypeLabel = label, Params = ps, Fix = v => fix(v) };
            var types = new List<TypeDef>();
            // Builds one system type per preset. Its id is SysId(id, key), and its name comes from
            // sysName when given, otherwise from autoName applied to the fixed values.
            foreach (var (key, values) in sys)
            {
                // System types store the result of Fixed, not the raw preset. For a fence the raw
                // preset carries only kind, h and s.
                var fixedValues = probe.Fixed(values);
                types.Add(new TypeDef
                {
                    Id = SysId(id, key),
                    Family = id,
                    Name = sysName?.Invoke(key) ?? autoName(fixedValues),
                    Values = fixedValues,
                    IsSystem = true
                });
            }
            // The returned definition repeats the probe's fields and adds system types and
            // callbacks. DefaultTypeId is derived from defKey without being checked against the
            // preset keys, so defKey must name one of them.
            return new FamilyDef
            {
                Id = id,
                Name = name,
                Group = group,
                TypeLabel = label,
                Params = ps,
                Fix = v => fix(v),
                SystemTypes = types,
                DefaultTypeId = SysId(id, defKey),
                AutoName = autoName,
                Summary = summary,
                Info = info,
                Preview = preview
            };
        }

        /// <summary>
        /// Normalizes a value dictionary by writing it into a temporary host, calling the host's
        /// Normalize and reading the fields back. Every family uses it as its Fix callback.
        /// </summary>
        private static Dictionary<string, object> RoundTrip(IReadOnlyList<ParamDef> ps, SiteHost h, IReadOnlyDictionary<string, object> v)
        {
            // Only parameters that are type-level and not TypeOnly go through the host.
            var typed = ps.Where(p => p.IsType && !p.TypeOnly).ToList();
            // A missing key writes the parameter default, so a preset holding only "kind" still
            // sets every field. Each value passes through p.Stored before SetField.
            foreach (var p in typed)
                h.SetField(p.Key, p.Stored(v.TryGetValue(p.Key, out var o) ? o : p.Def));
            // Normalize runs once, after every field is set, so it sees all of them together.
            h.Normalize();
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            // Copying every input entry first keeps keys that have no typed parameter; the next
            // loop overwrites only the typed ones.
            foreach (var kv in v)
                result[kv.Key] = kv.Value;
            // Each typed value is read back from the host after Normalize and passed through
            // Canon. The stored value is therefore what the host holds, not what was written.
            foreach (var p in typed)
                result[p.Key] = p.Canon(h.GetField(p.Key));
            return result;
        }

        /// <summary>
        /// Two-point line along X, from the origin to (10, 0, 0). It serves as the path of the
        /// temporary route and road hosts in the Fix callbacks.
        /// </summary>
        private static List<double[]> TwoPts() => new() { new double[3], new double[] { 10, 0, 0 } };

        private static SiteParamHost TempParam(SiteParamDoc p) => new(new SiteItem { Id = "si_type", Name = "", Lib = "@p:" + p.Kind, Param = p });

        /// <summary>
        /// Reads the canonical type values out of a parameter doc. The gate, LED, 3D text and
        /// cabinet builders use it to turn default docs into system type presets.
        /// </summary>
        private static Dictionary<string, object> ParamValues(IReadOnlyList<ParamDef> ps, SiteParamDoc p)
        {
            // The host wraps p directly, so fields are read from the doc as passed in.
            var host = TempParam(p);
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var d in ps.Where(x => x.IsType && !x.TypeOnly))
                result[d.Key] = d.Canon(host.GetField(d.Key));
            return result;
        }

        /// <summary>
        /// Returns the library id that a placed item gets from type t. It returns null when the
        /// family is unknown or is not one of the four parametric families.
        /// </summary>
        public static string PlaceLib(TypeDef t)
        {
            var fam = Get(t.Family);
            var kind = ParamKindOf(t.Family);
            if (fam == null || kind == null)
                return null;
            // A fresh default doc of the kind, so nothing is left over from earlier calls.
            var doc = SiteParamDoc.Default(kind);
            TypeCore.ApplyTo(TempParam(doc), fam, t);
            // Normalize runs after ApplyTo, so LibIdOf sees the normalized doc.
            doc.Normalize();
            return SiteParamKit.LibIdOf(doc);
        }

        /// <summary>
        /// Colour palette of (name, lower-case hex) pairs: the route paint colours, then the route
        /// colours, then six extra names. GroupBy on the hex keeps the first entry for each hex, so
        /// a name from SiteRouteTypes wins over a later entry with the same code. ColorName and
        /// ReadColor both search this list.
        /// </summary>
        private static readonly (string, string)[] ColorNames =
        [.. SiteRouteTypes.PaintColors.Concat(SiteRouteTypes.Colors).Select(c => (c.Name, c.Hex.ToLowerInvariant())).Concat(new (string, string)[]
            {
                ("Trắng", "#ffffff"),
                ("Đen", "#000000"),
                ("Vàng cam", "#ffb300"),
                ("Đỏ đậm", "#c62828"),
                ("Xanh navy", "#0d47a1"),
                ("Xám nhạt", "#bdbdbd")
            }).GroupBy(c => c.Item2).Select(g => g.First())];

        public static string ColorName(string hex)
        {
            // Trims and lower-cases, so "#FFB300 " and "#ffb300" find the same entry; null becomes
            // an empty string.
            var h = (hex ?? "").Trim().ToLowerInvariant();
            // For an unknown hex the default tuple's name is null, so the normalized hex itself is
            // returned.
            return ColorNames.FirstOrDefault(x => x.Item2 == h).Item1 ?? h;
        }

        private static string ColorText(object v)
        {
            // Null or non-string values show as an empty string.
            var s = (v as string ?? "").Trim();
            var n = ColorName(s);
            // When no name is found, ColorName returns the lower-cased input, which equals
            // s.ToLowerInvariant(), and the text is shown as typed. Otherwise it shows as "Name
            // (#rrggbb)".
            return n == s.ToLowerInvariant() ? s : n + " (" + s + ")";
        }

        /// <summary>
        /// Parses a typed colour into (ok, value, error).
        /// </summary>
        private static (bool, object, string) ReadColor(string t)
        {
            // A #rrggbb found anywhere in the text wins, so "Trắng (#f2f4f5)" reads as #f2f4f5
            // whatever the name says. The result is lower-cased.
            var m = Regex.Match(t, "#[0-9a-fA-F]{6}");
            if (m.Success)
                return (true, m.Value.ToLowerInvariant(), null);
            // Without a hex, the whole trimmed text must equal a palette name, compared
            // case-insensitively in the current culture.
            var hit = ColorNames.FirstOrDefault(x => string.Equals(x.Item1, t.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (hit.Item1 != null)
                return (true, hit.Item2, null);
            // Neither form matched, so the value is rejected with a hint message.
            return (false, null, "Nhập mã màu dạng #1e88e5 hoặc tên màu (Đỏ, Trắng, Xanh dương...).");
        }

        // ===== Dải sơn mặt ngoài: "Tên cao (mã màu); Tên cao (mã màu)", từ dưới lên =====
        public static string BandsJson(IReadOnlyList<SiteRouteBand> b) => b == null ? null : JsonSerializer.Serialize(b.Select(x => new object[] { x.Name ?? "", Math.Round(x.H, 3), x.Color ?? "" }), JsonOpts);
        private static readonly JsonSerializerOptions JsonOpts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        /// <summary>
        /// The band limit is enforced only in ReadBands; BandsOf accepts any count.
        /// </summary>
        private const int MaxBands = 5;

        /// <summary>
        /// Parses the JSON written by BandsJson: an array of [name, height, colour] triples, such
        /// as [["Trắng",1.75,"#f2f4f5"]].
        /// </summary>
        public static List<SiteRouteBand> BandsOf(string json)
        {
            // Blank means no custom bands and returns null, not an empty list.
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var outBands = new List<SiteRouteBand>();
                // Elements are read by position. A missing element or a wrong value type throws,
                // and the catch turns the whole string into null.
                foreach (var e in doc.RootElement.EnumerateArray())
                    outBands.Add(new SiteRouteBand { Name = e[0].GetString() ?? "", H = e[1].GetDouble(), Color = e[2].GetString() ?? "" });
                return outBands;
            }
            catch
            {
                // Any parse error yields null, the same as blank, so callers cannot tell bad JSON
                // from no bands.
                return null;
            }
        }

        private static string BandsText(object v)
        {
            var list = BandsOf(v as string);
            // Shows each band as "name height m (colour)", joined by "; ", for example "Trắng 1,75
            // m (#f2f4f5)". Blank or invalid JSON shows as an empty string.
            return list == null ? "" : string.Join("; ", list.Select(x => (x.Name ?? "").Trim() + " " + F(x.H) + " m (" + x.Color + ")").Select(s => s.Trim()));
        }

        /// <summary>
        /// Parses edit text back to band JSON. "Xanh dương nhạt 1 m (#5aa9e6); Trắng 1,75 m
        /// (#f2f4f5)" gives two bands of 1 m and 1.75 m.
        /// </summary>
        private static (bool, object, string) ReadBands(string t)
        {
            var outBands = new List<SiteRouteBand>();
            // Parts are split on ';' and empty parts are skipped, so a trailing semicolon does no
            // harm.
            foreach (var part in t.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                // Every band must contain a hex colour; one part without it rejects the whole
                // text.
                var m = Regex.Match(part, "#[0-9a-fA-F]{6}");
                if (!m.Success)
                    return (false, null, "Mỗi dải ghi tên, cao (m), mã màu, cách nhau dấu chấm phẩy, vd: Xanh dương nhạt 1 m (#5aa9e6); Trắng 1,75 m (#f2f4f5).");
                // Removes the hex and turns parentheses into spaces, so "Trắng 1,75 m (#f2f4f5)"
                // becomes "Trắng 1,75 m" after trimming.
                var name = part.Remove(m.Index, m.Length).Replace("(", " ").Replace(")", " ").Trim();
                double h = 0;
                // A trailing number with an optional m is the height, with either a comma or a dot
                // as decimal mark. Without one the height stays 0.
                var mm = Regex.Match(name, @"(\d+(?:[.,]\d+)?)\s*m?$");
                if (mm.Success)
                {
                    // The comma is swapped for a dot and parsed with the invariant culture, so
                    // "1,75" gives 1.75 whatever the current culture.
                    _ = double.TryParse(mm.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out h);
                    name = name.Substring(0, mm.Index).Trim();
                }
                // Height is clamped at zero and rounded to three decimals, and the colour is
                // stored lower-case.
                outBands.Add(new SiteRouteBand { Name = name, H = Math.Round(Math.Max(0.0, h), 3), Color = m.Value.ToLowerInvariant() });
            }
            // Empty input is accepted as null, which clears the bands.
            if (outBands.Count == 0)
                return (true, null, null);
            // The count is checked only after every part parses, so a format error in any part is
            // reported before a too-many-bands error.
            if (outBands.Count > MaxBands)
                return (false, null, "Tối đa " + MaxBands + " dải sơn.");
            return (true, BandsJson(outBands), null);
        }

        // ===== Lớp kết cấu mặt đường: "Tên 0,2 m; Tên (m²)", từ trên xuống =====
        public static string LayersJson(IReadOnlyList<SiteRoadLayer> l) => l == null ? null : JsonSerializer.Serialize(l.Select(x => new object[] { x.Name ?? "", Math.Round(x.T, 3), x.Unit ?? "m3" }), JsonOpts);

        /// <summary>
        /// Parses layer JSON of [name, thickness, unit] triples, with the unit defaulting to "m3"
        /// when null. As with BandsOf, blank or invalid text gives null.
        /// </summary>
        public static List<SiteRoadLayer> LayersOf(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var outLayers = new List<SiteRoadLayer>();
                foreach (var e in doc.RootElement.EnumerateArray())
                    outLayers.Add(new SiteRoadLayer { Name = e[0].GetString() ?? "", T = e[1].GetDouble(), Unit = e[2].GetString() ?? "m3" });
                return outLayers;
            }
            catch
            {
                return null;
            }
        }

        private static string LayersText(object v)
        {
            var list = LayersOf(v as string);
            // Area layers show as "name (m²)" and others with a three-decimal thickness, for
            // example "Bê tông mặt đường 0,2 m; Nilon lót (m²)".
            return list == null ? "" : string.Join("; ", list.Select(x => x.Name + (x.IsArea ? " (m²)" : " " + F(x.T, 3) + " m")));
        }

        /// <summary>
        /// Parses layer text from the top down. Each part is either an area layer ending in m² or
        /// m2, or a name followed by a thickness.
        /// </summary>
        private static (bool, object, string) ReadLayers(string t)
        {
            var outLayers = new List<SiteRoadLayer>();
            // Matches a trailing m² or m2, with optional parentheses and spaces.
            var areaRe = new Regex(@"\(?\s*m(²|2)\s*\)?\s*$");
            foreach (var part in t.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (areaRe.IsMatch(part))
                {
                    // Area layers keep thickness 0 and unit m2, and their name is the text with
                    // the unit suffix removed, so "Nilon lót (m²)" becomes "Nilon lót".
                    outLayers.Add(new SiteRoadLayer { Name = areaRe.Replace(part, "").Trim(), T = 0, Unit = "m2" });
                    continue;
                }
                // Otherwise a trailing number, optionally followed by m, is required; a part with
                // no number rejects the whole text.
                var mm = Regex.Match(part, @"(\d+(?:[.,]\d+)?)\s*m?$");
                if (!mm.Success)
                    return (false, null, "Mỗi lớp ghi tên rồi dày (m), lớp tính theo m² ghi (m²), vd: Bê tông mặt đường 0,2 m; Nilon lót (m²).");
                // As in ReadBands, a comma decimal is swapped for a dot and parsed invariant, so
                // "0,2" gives 0.2.
                _ = double.TryParse(mm.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var tt);
                // The name is the text before the number, so "Bê tông mặt đường 0,2 m" gives name
                // "Bê tông mặt đường", T 0.2 and unit m3.
                outLayers.Add(new SiteRoadLayer { Name = part.Substring(0, mm.Index).Trim(), T = tt, Unit = "m3" });
            }
            // Each layer's Normalize runs before serialization, so the JSON holds the normalized
            // layers.
            foreach (var x in outLayers) x.Normalize();
            // No parts clears the field, and RoadSummary then falls back to the road kind's own
            // layers.
            if (outLayers.Count == 0)
                return (true, null, null);
            return (true, LayersJson(outLayers), null);
        }

        // =================================================================
        //  HÀNG RÀO
        // =================================================================
        /// <summary>Tham số hàng rào: kiểu, kích thước, tấm và màu, khung đỡ tôn đứng, lưới chắn lan can.</summary>
        private static FamilyDef BuildFence()
        {
            var ps = new List<ParamDef>();
            // Kind comes first. Most later parameters test KindIn(v, "ton") in their When, so a
            // missing kind behaves as ton.
            ps.Add(Opt("kind", "Kiểu hàng rào", "Kết cấu", "ton", FenceKinds.Select(k => (k.Id, k.Name)), "Tôn sóng, tôn đứng có khung đỡ, lưới B40, dây cảnh báo, lan can. Đổi kiểu thì mọi tuyến cùng loại đổi theo."));
            ps.Add(Num("h", "Cao", "Kích thước", 2.4, 0.6, 6.0, "m", "Cao rào tính từ mặt đất: rào tôn thường 2 đến 2,5 m, tôn đứng 3 m, lan can 1,1 m."));
            ps.Add(Num("s", "Nhịp trụ tối đa", "Kích thước", 2.5, 0.5, 50, "m", "Khoảng cách lớn nhất giữa 2 trụ, khung đỡ; luôn có trụ ở 2 đầu, mọi góc, 2 bên cổng, giữa chia đều."));

            // Colour shows only for ton, and its auto colour follows the chosen kind's PanelColor.
            ps.Add(Col("color", "Màu tôn", "Tấm, màu", null, "Màu tôn sóng.", v => KindIn(v, "ton") == "ton", v => SiteRouteTypes.Get(KindIn(v, "ton")).PanelColor));
            // sheetW, railN, bands, frame, braceH and braceD show only for tondung. Their null
            // defaults make the numeric ones Auto, so they can stay blank in the type.
            ps.Add(Num("sheetW", "Rộng tấm", "Tấm, màu", null, 0.1, 1.0, "m", "Rộng 1 tấm tôn đứng. Để trống: 0,3 m.", v => KindIn(v, "ton") == "tondung"));
            ps.Add(Num("railN", "Thanh sườn ngang", "Tấm, màu", null, 1, 20, "thanh", "Để trống: tự động 1 m cao 1 thanh, ít nhất 3 thanh.", v => KindIn(v, "ton") == "tondung"));
            // Built by hand because it needs the BandsText and ReadBands converters. The value is
            // stored as the JSON string from BandsJson.
            ps.Add(new ParamDef { Key = "bands", Name = "Sơn mặt ngoài (từ dưới lên)", Group = "Tấm, màu", Kind = ParamKind.Text, IsType = true, Auto = true, When = v => KindIn(v, "ton") == "tondung", Show = BandsText, Read = ReadBands, Tip = "Các dải sơn từ dưới lên: tên, cao (m), mã màu, cách nhau dấu chấm phẩy; dải trên cùng tự lấy phần còn lại. Để trống: xanh dương nhạt 1 m, xanh dương đậm 0,25 m, trắng." });

            // frame and net pass expl false, so they are not marked Explicit even though they have
            // a default.
            ps.Add(Opt("frame", "Khung đỡ", "Khung đỡ", "xien", new[] { ("xien", "Chống xiên thẳng, giằng chân"), ("cong", "Ống chống cong, bản mã chân") }, "Chống xiên thẳng và giằng chân (hộp 40), hoặc ống chống uốn cong xuống đất có bản mã chân.", v => KindIn(v, "ton") == "tondung", false));
            ps.Add(Num("braceH", "Điểm chống", "Khung đỡ", null, 0.2, 6.0, "m", "Chỗ ống chống bắt vào cột, tính từ chân rào. Để trống: theo kiểu khung.", v => KindIn(v, "ton") == "tondung"));
            ps.Add(Num("braceD", "Chân chống cách rào", "Khung đỡ", null, 0.15, 18.0, "m", "Chân ống chống cách mặt rào về phía trong. Để trống: theo kiểu khung.", v => KindIn(v, "ton") == "tondung"));

            // The net option shows only for the lancan kind.
            ps.Add(Opt("net", "Lưới chắn", "Lưới chắn", "none", new[] { ("none", "Không"), ("cxc", "Lưới cam - xanh - cam"), ("cam", "Lưới cam"), ("xanh", "Lưới xanh lá (lưới an toàn)") }, "Lưới nhựa căng mặt ngoài lan can, từ ván chặn chân tới dưới tay vịn.", v => KindIn(v, "ton") == "lancan", false));

            // Fix round-trips through a SiteRouteHost on a two-point route whose Type is the
            // chosen kind. There is one preset per fence kind, carrying that kind's height and
            // post spacing. The default type key is "ton", and system types are named after the
            // route type rather than by FenceName.
            return Make(Fence, "Hàng rào", FenceGroup, "Loại hàng rào", ps, v => RoundTrip(ps, new SiteRouteHost(new SiteRoute { Id = "sr_type", Type = KindIn(v, "ton"), Pts = TwoPts() }), v),
                FenceKinds.Select(k => (k.Id, new Dictionary<string, object> { ["kind"] = k.Id, ["h"] = k.H, ["s"] = k.S })), "ton", FenceName, FenceSummary, FenceInfo, key => SiteRouteTypes.Get(key).Name,
                TypePreview.DrawFence);
        }

        private static string FenceName(IReadOnlyDictionary<string, object> v)
        {
            var k = SiteRouteTypes.Get(KindIn(v, "ton"));
            var s = k.Name + " cao " + F(Dv(v, "h", k.H)) + " m";
            var gap = Dv(v, "s", k.S);
            // The spacing is named only when it differs from the kind's own default by more than
            // 1e-6, so preset names stay short. An s of 3 on a kind whose S is 2.5 appends the
            // post word and "3 m".
            if (Math.Abs(gap - k.S) > 1e-6) // nhịp trụ
                s += ", " + k.PostWord + " cách " + F(gap) + " m";
            var color = Sv(v, "color");
            // The colour is named through the palette and lower-cased in Vietnamese; an unknown
            // hex appears as the hex.
            if (!string.IsNullOrEmpty(color)) // màu
                s += ", " + ColorName(color).ToLower(Vn);
            var net = Sv(v, "net");
            // Any net other than none adds the same phrase, whichever net colour was chosen.
            if (net != null && net != "none") // lưới chắn
                s += ", có lưới chắn";
            return s;
        }

        private static string FenceSummary(IReadOnlyDictionary<string, object> v)
        {
            var k = SiteRouteTypes.Get(KindIn(v, "ton"));
            // Unlike FenceName, the summary always states the post spacing, even when it equals
            // the kind default.
            var s = k.Name + ", cao " + F(Dv(v, "h", k.H)) + " m, " + k.PostWord + " cách " + F(Dv(v, "s", k.S)) + " m";
            var color = Sv(v, "color");
            if (!string.IsNullOrEmpty(color)) // màu hàng rào
                s += ", màu " + ColorName(color).ToLower(Vn);
            return s;
        }

        /// <summary>Dòng "Thông tin" của loại hàng rào: mô tả, trụ và khung, tấm.</summary>
        private static IEnumerable<(string, string)> FenceInfo(IReadOnlyDictionary<string, object> v)
        {
            var k = SiteRouteTypes.Get(KindIn(v, "ton"));
            yield return ("Mô tả", k.Hint);
            yield return ("Trụ, khung", k.PostName);
            // The panel row is skipped for kinds whose PanelName is empty.
            if (k.PanelName.Length > 0)
                yield return ("Tấm", k.PanelName);
            yield return ("Thông số đối tượng", "Tuyến, khép kín, bám dốc, đổi mặt, cổng trên tuyến, ảnh dán: sửa ở từng tuyến");
        }

        // =================================================================
        //  GIAO THÔNG TẠM
        // =================================================================
        /// <summary>Đường tạm: kiểu đường theo SiteRoadTypes, lớp kết cấu, thông số mặt đường bê tông.</summary>
        private static FamilyDef BuildRoad()
        {
            // Layers shows only for road kinds with HasQty, and the four concrete fields only for
            // kind concrete. All have null defaults, so blank means the kind's own values.
            var ps = new List<ParamDef>
            {
                Opt("kind", "Kiểu đường", "Kết cấu", "exist", SiteRoadTypes.All.Select(k => (k.Id, k.Name)),
                    "Đường hiện hữu chỉ dựng hình; đường bê tông, đá, đất có kết cấu và khối lượng."),
                new()
                {
                    Key = "layers",
                    Name = "Lớp kết cấu (từ trên xuống)",
                    Group = "Kết cấu",
                    Kind = ParamKind.Text,
                    IsType = true,
                    Auto = true,
                    When = v => SiteRoadTypes.Get(KindIn(v, "exist")).HasQty,
                    Show = LayersText,
                    Read = ReadLayers,
                    Tip = "Tên, dày (m) từng lớp từ trên xuống, cách nhau dấu chấm phẩy; lớp tính theo m² ghi (m²). Để trống: kết cấu mặc định của kiểu."
                },
                Num("walkT", "Dày lối đi bộ", "Bê tông", null, 0, 0.5, "m", "Dày bê tông lối đi bộ 2 bên. Để trống: theo kiểu.", v => KindIn(v, "exist") == "concrete"),
                Num("jointS", "Khe co cách", "Bê tông", null, 0, 50, "m", "Khoảng cách khe co mặt đường bê tông. Để trống: theo kiểu.", v => KindIn(v, "exist") == "concrete"),
                Num("meshD", "Lưới thép D", "Bê tông", null, 0, 16, "mm", "Đường kính thép lưới, 0: không lưới. Để trống: theo kiểu.", v => KindIn(v, "exist") == "concrete"),
                Num("meshA", "Bước lưới thép", "Bê tông", null, 0.05, 1, "m", "Bước lưới, vd 0,2 cho a200. Để trống: theo kiểu.", v => KindIn(v, "exist") == "concrete")
            };
            // Road Fix uses a SiteRoadHost on a two-point road. Presets carry only the kind, so
            // every other value comes from parameter defaults and the road host. The default
            // system type is concrete.
            return Make(Road, "Đường", RoadGroup, "Loại đường", ps, v => RoundTrip(ps, new SiteRoadHost(new SiteRoad { Id = "rd_type", Type = KindIn(v, "exist"), Pts = TwoPts() }), v),
                SiteRoadTypes.All.Select(k => (k.Id, new Dictionary<string, object> { ["kind"] = k.Id })), "concrete", RoadName, RoadSummary, RoadInfo, key => SiteRoadTypes.Get(key).Name,
                TypePreview.DrawRoad);
        }

        private static string RoadName(IReadOnlyDictionary<string, object> v)
        {
            var k = SiteRoadTypes.Get(KindIn(v, "exist"));
            var s = k.Name;
            var layers = LayersOf(Sv(v, "layers"));
            // The thickness sums volume layers only, so 0,2 m and 0,1 m layers plus an (m²) layer
            // give "dày 0,3 m". Nothing is added when layers is blank or fails to parse.
            if (layers != null)
                s += " dày " + F(layers.Where(x => !x.IsArea).Sum(x => x.T), 3) + " m";
            // meshD is mentioned only when it is stored as a double: 0 adds ", không lưới" and 6
            // adds ", lưới D6".
            if (v.TryGetValue("meshD", out var o) && o is double d)
                s += d > 0 ? ", lưới D" + F(d, 0) : ", không lưới";
            return s;
        }

        private static string RoadSummary(IReadOnlyDictionary<string, object> v)
        {
            var k = SiteRoadTypes.Get(KindIn(v, "exist"));
            // Kinds without quantities stop here and list no layers.
            if (!k.HasQty)
                return k.Name + ": chỉ dựng hình, không bốc khối lượng";
            // Falls back to the kind's default layers when the type has no layers string or the
            // string fails to parse.
            var layers = LayersOf(Sv(v, "layers")) ?? k.Layers.ToList();
            return k.Name + ": " + string.Join(", ", layers.Select(x => x.Name.ToLower(Vn) + (x.IsArea ? "" : " " + F(x.T, 3) + " m")));
        }

        private static IEnumerable<(string, string)> RoadInfo(IReadOnlyDictionary<string, object> v)
        {
            var k = SiteRoadTypes.Get(KindIn(v, "exist"));
            yield return ("Mô tả", k.Hint);
            // Lists the widths the kind gives a newly drawn two-way and one-way road.
            yield return ("Rộng khi vẽ mới", "2 chiều " + F(k.W2) + " m, 1 chiều " + F(k.W1) + " m");
            yield return ("Thông số đối tượng", "Tuyến, rộng, chiều, số làn, vỉa hè, bán kính bó vỉa, dải phân cách, vạch kẻ: sửa ở từng đường");
        }

        // =================================================================
        //  CỔNG
        // =================================================================
        private static readonly (string, string)[] GateTypes = { ("fold", "Cổng xếp"), ("swing", "Cổng cánh mở quay"), ("slide", "Cổng trượt") };
        // Đỉnh cổng: không có, biển tên, mái che; mặt cánh cổng.
        private static readonly (string, string)[] Tops = { ("none", "Không có"), ("sign", "Biển tên"), ("roof", "Mái che") };
        private static readonly (string, string)[] Leafs = { ("band", "Dải màu, kính trên"), ("sheet", "Tôn kín"), ("bar", "Song sắt"), ("mesh", "Lưới") };
        /// <summary>
        /// Option labels for the gate type parameter. GateTypes holds the shorter names GateName
        /// uses, under the same keys.
        /// </summary>
        private static readonly (string, string)[] GateKinds = { ("fold", "Cổng xếp nhiều cánh"), ("swing", "Mở 2 cánh"), ("slide", "Trượt 1 cánh") };

        private static FamilyDef BuildGate()
        {
            // Many gate fields use When tests. leaves shows only for fold, stripe and mid colours
            // only for band leaves, foot sizes via GateFootOn, top fields via GateTopOn, sign
            // fields via GateSignOn and LED colour and power via GateLedOn.
            var ps = new List<ParamDef>
            {
                Opt("type", "Kiểu cổng", "Kết cấu", "swing", GateKinds, "Cổng xếp: nhiều cánh gập kiểu đàn xếp vào trong (như family Revit). Mở 2 cánh vào trong. Trượt 1 cánh trên ray ra sau trụ phải.", expl: true),
                Num("leaves", "Số cánh", "Kết cấu", null, 2, 24, "cánh", "Số cánh cổng xếp (2 đến 24), chia đều 2 bên, lẻ thì bên trái nhiều hơn 1 cánh. Để trống: 8 cánh.", v => Sv(v, "type") == "fold"),
                Num("w", "Rộng thông thủy", "Kích thước", 6, 1, 30, "m", "Bề rộng thông thuỷ giữa 2 mặt trụ, xe ra vào công trường thường 6 đến 8 m."),
                Num("h", "Cao cánh", "Kích thước", 2.4, 1, 8, "m", "Chiều cao lỗ cổng, cánh thấp hơn 5 cm (khe chân)."),
                Opt("leafStyle", "Mặt cánh", "Cánh", "sheet", Leafs, "Mặt cánh cổng.", expl: true),
                Col("frameColor", "Màu khung", "Cánh", "#263238", "Màu khung cánh, song sắt, lưới.", null),
                Col("leafColor", "Màu cánh", "Cánh", "#1e88e5", "Màu tôn cánh (cánh dải màu: dải dưới cùng).", null),
                Col("stripeColor", "Màu sọc", "Cánh", null, "Cánh dải màu: màu sọc ngang trên dải dưới.", v => Sv(v, "leafStyle") == "band", v => "#0b3a5a"),
                Col("midColor", "Màu dải giữa", "Cánh", null, "Cánh dải màu: màu dải giữa (phía trên là kính).", v => Sv(v, "leafStyle") == "band", v => "#b8bec4"),
                Opt("postKind", "Trụ", "Trụ", "auto", new[] { ("auto", "Theo kiểu cổng"), ("truss", "Trụ giàn"), ("box", "Thép hộp, trụ ốp") }, "Trụ giàn (4 thanh cánh ống, thanh bụng zic zắc) như cổng Revit, hoặc trụ thép hộp, trụ ốp biển. Theo kiểu cổng: cổng xếp trụ giàn, kiểu khác thép hộp.", expl: false),
                Col("postColor", "Màu trụ", "Trụ", "#0d47a1", "Màu trụ cổng.", null),
                Num("postW", "Cạnh trụ", "Trụ", 0.4, 0.08, 2, "m", "Trụ giàn 0,25 đến 0,5; thép hộp 0,2 đến 0,3; trụ ốp biển 0,6 đến 0,8."),
                Num("postH", "Cao trụ", "Trụ", null, 1, 20, "m", "Để trống: tự động (trụ giàn có biển cao tới gần đỉnh biển, còn lại cao cánh cộng 0,3)."),
                Opt("foot", "Đế bê tông dưới trụ", "Trụ", "auto", new[] { ("auto", "Theo kiểu trụ"), ("co", "Có"), ("khong", "Không") }, "Khối bê tông đế trụ (mặt trên ngang mặt đất), bản mã chân trụ, 4 bu lông. Theo kiểu trụ: trụ giàn có đế.", expl: false),
                Num("footW", "Cạnh đế", "Trụ", null, 0.3, 4, "m", "Cạnh khối đế bê tông. Để trống: 1,0.", GateFootOn),
                Num("footH", "Cao đế", "Trụ", null, 0.1, 3, "m", "Chiều cao khối đế bê tông, phần lớn nằm dưới mặt đất. Để trống: 0,4.", GateFootOn),
                Opt("top", "Đỉnh cổng", "Biển tên", "sign", Tops, "Phía trên lỗ cổng: không có, biển tên (chữ nổi, LED, logo) hoặc mái che. Trụ giàn: biển treo trước mặt trụ.", expl: true),
                Col("topColor", "Màu biển", "Biển tên", "#0d47a1", "Màu biển (ô giữa) hoặc mái.", GateTopOn, null),
                Num("topH", "Cao biển", "Biển tên", 1, 0.2, 6, "m", "Cao biển tên, hoặc cao mái.", GateTopOn),
                Num("topD", "Dày, sâu", "Biển tên", 0.5, 0.05, 8, "m", "Dày biển, hoặc chiều sâu mái che.", GateTopOn),
                Num("signSideW", "Ô 2 bên", "Biển tên", null, 0.05, 10, "m", "Biển 3 ô: rộng mỗi ô 2 bên. Để trống: biển 1 ô liền. Chữ nằm ô giữa, logo ô bên.", GateSignOn),
                Col("signSideColor", "Màu ô bên", "Biển tên", null, "Màu 2 ô bên của biển.", v => GateSignOn(v) && Dv(v, "signSideW", 0) >= 0.05, v => "#b8bec4"),
                Font("signFont", "Phông chữ", "Biển tên", "Arial", GateSignOn),
                Flag("signBold", "Chữ đậm", "Biển tên", true, "", GateSignOn),
                Col("signTextColor", "Màu chữ", "Biển tên", "#ffffff", "Màu chữ trên biển.", GateSignOn, null),
                Opt("ledMode", "LED chữ", "Đèn", "none", LedModes, "Đèn LED chữ trên biển. Ban đêm (bảng Môi trường) đèn sáng mạnh và toả quầng.", GateSignOn),
                Col("ledColor", "Màu LED", "Đèn", "#ffffff", "Màu LED chữ.", GateLedOn, null),
                Num("ledPower", "Độ sáng LED", "Đèn", 1, 0.2, 4, "", "Độ sáng ban ngày, 1 là vừa thấy sáng dưới nắng. Ban đêm tự sáng mạnh hơn.", GateLedOn)
            };
            // A doc holding a fresh SiteGateParam, once normalized, gives the second preset
            // "quay". The first preset, "xep", comes from SiteParamDoc.Default(Gate) and is the
            // default type.
            var doc = new SiteParamDoc { Kind = Gate, Gate = new SiteGateParam() };
            doc.Normalize();
            var presets = new List<(string, Dictionary<string, object>)>
            {
                ("xep", ParamValues(ps, SiteParamDoc.Default(Gate))),
                ("quay", ParamValues(ps, doc))
            };
            // Each Fix call writes into a new default gate doc, so keys missing from the
            // dictionary take the parameter defaults. Info closes over ps because GateInfo
            // rebuilds the gate from it.
            return Make(Gate, "Cổng", FenceGroup, "Loại cổng", ps, v => RoundTrip(ps, TempParam(SiteParamDoc.Default(Gate)), v), presets, "xep", GateName, GateSummary, v => GateInfo(ps, v), null,
                TypePreview.DrawGate);
        }

        /// <summary>
        /// A missing top counts as on, since null differs from "none".
        /// </summary>
        private static bool GateTopOn(IReadOnlyDictionary<string, object> v) => Sv(v, "top") != "none";

        private static bool GateSignOn(IReadOnlyDictionary<string, object> v)
        {
            var top = Sv(v, "top");
            // A missing top is read as sign, the parameter's default, so sign fields show for
            // values that have no top set.
            return top == null || top == "sign";
        }

        private static bool GateLedOn(IReadOnlyDictionary<string, object> v)
        {
            if (!GateSignOn(v))
                return false;
            // LED colour and power show only when the sign is on and ledMode is set to something
            // other than none; a missing ledMode hides them.
            var mode = Sv(v, "ledMode");
            return mode != null && mode != "none";
        }

        /// <summary>Đế bê tông: theo ô "Đế bê tông dưới trụ"; Theo kiểu trụ thì trụ giàn có đế, thép hộp không, còn lại cổng xếp có đế.</summary>
        private static bool GateFootOn(IReadOnlyDictionary<string, object> v)
        {
            var mode = Sv(v, "foot");
            if (mode == "co")
                return true;
            if (mode == "khong")
                return false;
            // With foot set to auto, postKind decides: truss gives a foot, box gives none, and
            // auto or missing falls back to type fold. So foot auto, postKind auto and type swing
            // give no foot.
            return Sv(v, "postKind") switch
            {
                "truss" => true,
                "box" => false,
                _ => Sv(v, "type") == "fold"
            };
        }

        private static string GateName(IReadOnlyDictionary<string, object> v)
        {
            // A missing type is read as swing, and an unknown type names the gate just "Cổng".
            var type = GateTypes.FirstOrDefault(x => x.Item1 == (Sv(v, "type") ?? "swing")).Item2 ?? "Cổng";
            // A fold gate 6 m wide and 2.4 m high gives "Cổng xếp 6 x 2,4 m"; width and height
            // fall back to 6 and 2.4.
            return type + " " + F(Dv(v, "w", 6)) + " x " + F(Dv(v, "h", 2.4)) + " m";
        }

        /// <summary>
        /// An unknown leaf style reads as "tôn kín", and an unknown or missing top adds an empty
        /// label.
        /// </summary>
        private static string GateSummary(IReadOnlyDictionary<string, object> v)
            => GateName(v) + ", cánh " + (Leafs.FirstOrDefault(x => x.Item1 == Sv(v, "leafStyle")).Item2 ?? "tôn kín").ToLower(Vn)
               + ", " + (Tops.FirstOrDefault(x => x.Item1 == Sv(v, "top")).Item2 ?? "").ToLower(Vn);

        /// <summary>
        /// Rebuilds a full gate from type values the way RoundTrip does, but returns the normalized
        /// SiteGateParam. GateInfo can then read derived values such as leaf split, effective foot
        /// and effective post height.
        /// </summary>
        private static SiteGateParam GateOf(IReadOnlyList<ParamDef> ps, IReadOnlyDictionary<string, object> v)
        {
            var doc = SiteParamDoc.Default(Gate);
            var host = TempParam(doc);
            foreach (var p in ps.Where(x => x.IsType && !x.TypeOnly))
                host.SetField(p.Key, p.Stored(v.TryGetValue(p.Key, out var o) ? o : p.Def));
            doc.Normalize();
            // A doc without a gate yields default gate params rather than null.
            return doc.Gate ?? new SiteGateParam();
        }

        private static IEnumerable<(string, string)> GateInfo(IReadOnlyList<ParamDef> ps, IReadOnlyDictionary<string, object> v)
        {
            SiteGateParam g;
            // The try holds only the build, because a yield cannot sit inside a try with a catch.
            try
            {
                g = GateOf(ps, v);
            }
            catch
            {
                // Any failure while building falls back to default gate params, so the info panel
                // still lists its rows.
                g = new SiteGateParam();
            }
            // Fold gates list the leaf count split left and right with each leaf's width. Slide
            // gates list one leaf with the rail behind the right post, and the rest list two
            // inward leaves.
            var leafLabel = g.IsFold
                ? g.LeafN + " cánh: trái " + g.FoldLeft + ", phải " + g.FoldRight + ", mỗi cánh " + N(g.LeafW) + " m"
                : g.Type == "slide" ? "1 cánh trượt rộng " + N(g.LeafW) + " m, ray ra sau trụ phải" : "2 cánh mở vào trong, mỗi cánh " + N(g.LeafW) + " m";
            yield return ("Cánh", leafLabel);
            // The foot size is listed only when FootEff is true, using the effective sizes so that
            // blank sizes show their resolved values.
            yield return ("Trụ", (g.IsTruss ? "Trụ giàn" : "Thép hộp, trụ ốp") + " cạnh " + N(g.PostW) + " m" + (g.FootEff ? ", đế bê tông " + N(g.FootWEff) + " x " + N(g.FootHEff) + " m" : ""));
            // A null PostH means automatic height; the row then shows PostHEff followed by an
            // automatic note.
            yield return ("Cao trụ", N(g.PostHEff) + " m" + (g.PostH == null ? " (tự động)" : ""));
            yield return ("Thông số đối tượng", "Vị trí, góc, chữ trên biển, logo, đóng mở cánh: sửa ở bảng Properties của từng cổng");
        }

        /// <summary>
        /// x == 0 is also true for -0.0, so negative zero prints as "0" rather than "-0". Up to two
        /// decimals, with a decimal comma.
        /// </summary>
        private static string N(double x) => (x == 0 ? 0 : x).ToString("0.##", Vn);

        // =================================================================
        //  BẢNG LED
        // =================================================================
        private static readonly (string, string)[] LedModes =
        {
            ("none", "Không có"),
            ("face", "Mặt chữ sáng"),
            ("edge", "Viền mặt chữ"),
            ("halo", "Hắt sau chữ"),
            ("base", "Dải chân chữ")
        };

        private static FamilyDef BuildLed()
        {
            // Every LED board parameter has a default, so none is Auto.
            var ps = new List<ParamDef>
            {
                Num("w", "Rộng bảng", "Kích thước", 3.84, 0.3, 30, "m"),
                Num("h", "Cao bảng", "Kích thước", 0.96, 0.16, 10, "m"),
                Opt("mount", "Lắp đặt", "Lắp đặt", "posts", new[] { ("posts", "Đứng trên trụ"), ("wall", "Gắn tường, hàng rào") }),
                Num("elev", "Đáy bảng cao", "Lắp đặt", 2.2, 0, 100, "m", "Cao từ mặt đất tới đáy bảng."),
                Opt("mode", "Cách hiện chữ", "Hiển thị", "marquee", new[] { ("marquee", "Chạy chữ"), ("static", "Chữ đứng yên") }),
                Num("speed", "Tốc độ chạy chữ", "Hiển thị", 1.5, 0.1, 10, "m/s", when: v =>
                {
                    // Speed shows while mode is missing or marquee.
                    var m = Sv(v, "mode");
                    return m == null || m == "marquee";
                }),
                Font("font", "Phông chữ", "Hiển thị", "Arial"),
                Flag("bold", "Chữ đậm", "Hiển thị", true),
                Col("color", "Màu chữ", "Hiển thị", "#ffb300"),
                Col("bg", "Màu nền", "Hiển thị", "#000000"),
                Num("power", "Độ sáng", "Hiển thị", 1.1, 0.2, 4, "")
            };
            // One system type, "macdinh", taken from the default LED doc; Fix round-trips through
            // a fresh default LED doc.
            return Make(Led, "Bảng LED", "Quảng cáo công trường", "Loại bảng LED", ps, v => RoundTrip(ps, TempParam(SiteParamDoc.Default(Led)), v), new[] { ("macdinh", ParamValues(ps, SiteParamDoc.Default(Led))) }, "macdinh", LedName,
                LedSummary, v => new[] { ("Thông số đối tượng", "Vị trí, góc, nội dung chữ: sửa ở từng bảng") }, null,
                TypePreview.DrawLed);
        }

        /// <summary>
        /// The defaults give "Bảng LED 3,84 x 0,96 m", and a wall mount adds " gắn tường".
        /// </summary>
        private static string LedName(IReadOnlyDictionary<string, object> v)
            => "Bảng LED " + F(Dv(v, "w", 3.84)) + " x " + F(Dv(v, "h", 0.96)) + " m" + (Sv(v, "mount") == "wall" ? " gắn tường" : "");

        /// <summary>
        /// Non-static mode shows the speed with one decimal; static mode names the still text
        /// instead.
        /// </summary>
        private static string LedSummary(IReadOnlyDictionary<string, object> v)
            => LedName(v) + ", đáy cao " + F(Dv(v, "elev", 2.2)) + " m, " + (Sv(v, "mode") == "static" ? "chữ đứng yên" : "chạy chữ " + F(Dv(v, "speed", 1.5), 1) + " m/s");

        // =================================================================
        //  CHỮ 3D
        // =================================================================
        private static FamilyDef BuildText()
        {
            // Unlike the gate, LED colour and power here need ledMode to be a string other than
            // none, and stand height and colour need a stand other than none. A missing value
            // hides them.
            var ps = new List<ParamDef>
            {
                Font("font", "Phông chữ", "Chữ", "Arial"),
                Flag("bold", "Chữ đậm", "Chữ", true),
                Flag("italic", "Chữ nghiêng", "Chữ", false),
                Num("h", "Cao chữ", "Kích thước", 0.8, 0.05, 20, "m", "Cao chữ in hoa."),
                Num("depth", "Dày chữ", "Kích thước", 0.1, 0.003, 2, "m"),
                Num("bevel", "Vát cạnh", "Kích thước", 0.005, 0, 1, "m"),
                Col("face", "Màu mặt chữ", "Màu", "#c62828"),
                Col("side", "Màu cạnh chữ", "Màu", "#8e1b1b"),
                Opt("ledMode", "Đèn LED", "Đèn", "none", LedModes),
                Col("ledColor", "Màu đèn", "Đèn", "#ffffff", when: v => Sv(v, "ledMode") is string m && m != "none"),
                Num("ledPower", "Độ sáng", "Đèn", 1, 0.2, 4, "", when: v => Sv(v, "ledMode") is string m && m != "none"),
                Opt("stand", "Chân đỡ", "Chân đỡ", "none", new[] { ("none", "Không"), ("plinth", "Bệ bê tông"), ("frame", "Khung thép") }),
                Num("standH", "Cao chân đỡ", "Chân đỡ", 0.6, 0, 30, "m", when: v => Sv(v, "stand") is string s && s != "none"),
                Col("standColor", "Màu chân đỡ", "Chân đỡ", "#bdbdbd", when: v => Sv(v, "stand") is string s && s != "none")
            };
            // Same shape as the LED board: one default system type from
            // SiteParamDoc.Default(Text), and Fix through a fresh default text doc.
            return Make(Text, "Chữ 3D", "Quảng cáo công trường", "Loại chữ 3D", ps, v => RoundTrip(ps, TempParam(SiteParamDoc.Default(Text)), v), new[] { ("macdinh", ParamValues(ps, SiteParamDoc.Default(Text))) }, "macdinh", TextName,
                TextSummary, v => new[] { ("Thông số đối tượng", "Vị trí, góc, nội dung chữ: sửa ở từng chữ") }, null,
                TypePreview.DrawText3d);
        }

        /// <summary>
        /// The font falls back to Arial and the height to 0.8 when missing.
        /// </summary>
        private static string TextName(IReadOnlyDictionary<string, object> v)
            => "Chữ 3D " + (Sv(v, "font") ?? "Arial") + " cao " + F(Dv(v, "h", 0.8)) + " m";

        /// <summary>
        /// Depth shows up to three decimals, so 0.1 gives "0,1". Bold defaults to true, so a
        /// missing flag still adds the bold note.
        /// </summary>
        private static string TextSummary(IReadOnlyDictionary<string, object> v)
            => TextName(v) + ", dày " + F(Dv(v, "depth", 0.1), 3) + " m, " + ColorName(Sv(v, "face")).ToLower(Vn) + (Bv(v, "bold", true) ? ", đậm" : "") + (Sv(v, "ledMode") is string m && m != "none" ? ", có đèn" : "");

        // =================================================================
        //  TỦ ĐIỆN
        // =================================================================
        // Kiểu tủ và cách lắp đặt: (mã, tên).
        private static (string, string)[] ElecKinds => SiteElecParam.Types.Select(t => (t, SiteElecParam.TypeName(t))).ToArray();
        /// <summary>
        /// Both ElecKinds and ElecMounts are computed properties, so each read builds a new array.
        /// ElecKinds pairs each SiteElecParam type code with its name.
        /// </summary>
        private static (string, string)[] ElecMounts => new[] { ("pole", "Trên cột riêng"), ("hang", "Treo lên cột, tường, hàng rào có sẵn"), ("floor", "Đặt sàn trên bệ") };
        /// <summary>Tên các loại tủ điện hệ thống theo mã.</summary>
        private static string ElecSysName(string key) => key switch
        {
            "main" => "Tủ điện tổng",
            "hang" => "Tủ điện phân phối treo cột",
            "socket" => "Tủ ổ cắm",
            _ => "Tủ điện phân phối"
        };
        /// <summary>Tham số mặc định của một kiểu tủ với cách lắp đặt cho trước.</summary>
        private static SiteParamDoc ElecDoc(string kind, string mount)
        {
            var doc = SiteParamDoc.Default(Elec);
            // Mount is assigned after ApplyType, so the requested mount is the one Normalize sees.
            doc.Elec.ApplyType(kind);
            doc.Elec.Mount = mount;
            doc.Normalize();
            return doc;
        }

        /// <summary>Tên hiển thị của loại tủ điện theo mã; để trống là loại treo cột mặc định.</summary>
        internal static string ElecTypeText(string id)
        {
            // A blank id stands for the default hanging distribution cabinet and is shown with a
            // default note.
            if (string.IsNullOrWhiteSpace(id))
                return ElecSysName("hang") + " (mặc định)";
            try
            {
                // Looks the id up in TypeService; only a type of the cabinet family gives its
                // name.
                var t = TypeService.Instance.Get(id);
                if (t != null && t.Family == Elec)
                    return t.Name;
            }
            catch
            {
            }
            // An unknown id, a type of another family, or an exception from the lookup leaves the
            // raw id shown.
            return id;
        }

        /// <summary>Đọc mã hoặc tên loại tủ điện gõ vào ô tham số, trả về mã loại.</summary>
        internal static (bool, object, string) ReadElecType(string text)
        {
            var t = (text ?? "").Trim();
            try
            {
                // Scans cabinet types, matching the id exactly or the name case-insensitively. The
                // first match returns its id, so the stored value is an id.
                foreach (var x in TypeService.Instance.Of(Elec))
                {
                    if (x.Id == t || string.Equals(x.Name, t, StringComparison.CurrentCultureIgnoreCase))
                        return (true, x.Id, null);
                }
            }
            catch
            {
            }
            // No match, or a lookup failure swallowed above, rejects the text with a message that
            // quotes it.
            return (false, null, "Chưa có loại tủ điện tên \"" + t + "\". Tạo loại ở Family Tủ điện (Browser) rồi gõ tên loại ở đây.");
        }

        private static FamilyDef BuildElec()
        {
            // kw defaults to 0, which ElecSummary treats as not entered; model is free text.
            var ps = new List<ParamDef>
            {
                Opt("type", "Kiểu tủ", "Tủ", "dist", ElecKinds, "Tủ điện tổng (đặt sàn trên bệ), tủ điện phân phối, tủ ổ cắm. Kích thước, cao đáy tủ nhập riêng ở các ô dưới."),
                Opt("mount", "Lắp đặt", "Tủ", "pole", ElecMounts, "Trên cột riêng (dây xuống từ đầu cột vào nóc tủ), treo lên cột của tuyến điện, tường, hàng rào có sẵn, hoặc đặt sàn trên bệ."),
                Num("w", "Rộng tủ", "Kích thước", 0.5, 0.2, 3, "m"),
                Num("h", "Cao tủ", "Kích thước", 0.7, 0.2, 2.5, "m"),
                Num("d", "Sâu tủ", "Kích thước", 0.22, 0.1, 1.2, "m"),
                Num("elev", "Đáy tủ cao", "Kích thước", 1.2, 0, 3, "m", "Cao từ mặt đất tới đáy tủ; đặt sàn: cao bệ."),
                Num("kw", "Công suất phụ tải", "Điện", 0, 0, 5000, "kW", "Công suất phụ tải ghi bảng thống kê. 0: chưa nhập."),
                Word("model", "Quy cách, mã", "Điện", "", "Quy cách, mã ghi bảng thống kê (aptomat tổng, số đầu ra...). Tối đa 60 ký tự."),
                Col("color", "Màu tủ", "Màu", "#c9ced2")
            };
            // Four presets: main on the floor, dist on its own pole, hang as the dist kind on the
            // hang mount, and socket on a pole. Their names come from ElecSysName, and dist is the
            // default type.
            return Make(Elec, "Tủ điện", UtilGroup, "Loại tủ điện", ps, v => RoundTrip(ps, TempParam(SiteParamDoc.Default(Elec)), v),
                new[] { ("main", ParamValues(ps, ElecDoc("main", "floor"))), ("dist", ParamValues(ps, ElecDoc("dist", "pole"))), ("hang", ParamValues(ps, ElecDoc("dist", "hang"))), ("socket", ParamValues(ps, ElecDoc("socket", "pole"))) }, "dist", ElecName, ElecSummary,
                ElecInfo, ElecSysName, TypePreview.DrawElec);
        }

        private static string ElecName(IReadOnlyDictionary<string, object> v)
        {
            var mount = Sv(v, "mount");
            // A floor mount adds " đặt sàn", hang adds " treo cột" and pole adds nothing.
            var where = mount == "hang" ? " treo cột" : mount == "floor" ? " đặt sàn" : "";
            // A dist cabinet 0.5 by 0.7 by 0.22 on a pole gives its type name followed by " 0,5 x
            // 0,7 x 0,22 m".
            return SiteElecParam.TypeName(Sv(v, "type") ?? "dist") + " " + F(Dv(v, "w", 0.5)) + " x " + F(Dv(v, "h", 0.7)) + " x " + F(Dv(v, "d", 0.22)) + " m" + where;
        }

        private static string ElecSummary(IReadOnlyDictionary<string, object> v)
        {
            var s = ElecName(v) + ", đáy cao " + F(Dv(v, "elev", 1.2)) + " m";
            // The load is added only when it is above zero, with one decimal.
            if (Dv(v, "kw", 0) > 0)
                s += ", " + F(Dv(v, "kw", 0), 1) + " kW";
            var model = Sv(v, "model");
            if (!string.IsNullOrEmpty(model))
                s += ", " + model;
            return s;
        }

        private static IEnumerable<(string, string)> ElecInfo(IReadOnlyDictionary<string, object> v)
        {
            // A missing mount reads as pole, and an unknown mount code also shows the pole label.
            yield return ("Lắp đặt", ElecMounts.FirstOrDefault(x => x.Item1 == (Sv(v, "mount") ?? "pole")).Item2 ?? "Trên cột riêng");
            yield return ("Màu tủ", ColorName(Sv(v, "color")));
            yield return ("Thông số đối tượng", "Vị trí, góc xoay, cao đầu cột, dây xuống đầu cột: sửa ở từng tủ (cửa sổ Bố trí mặt bằng, tab Người, an ninh, điện)");
        }

        // =================================================================
        //  TUYẾN CẤP NƯỚC, THOÁT NƯỚC, MƯƠNG, CÁP ĐIỆN
        // =================================================================
        public static bool IsUtilFamily(string id) => id == Water || id == Drain || id == Channel || id == Cable;
        /// <summary>
        /// Fence is the only route family that is not a utility; road is not counted as a route
        /// family here.
        /// </summary>
        public static bool IsRouteFamily(string id) => id == Fence || IsUtilFamily(id);
        /// <summary>Bốn Family tuyến điện nước.</summary>
        public static IReadOnlyList<FamilyDef> UtilFamilies => new[] { WaterFamily, DrainFamily, ChannelFamily, CableFamily };
        /// <summary>
        /// Maps a route kind to its family id: water, drain and channel to their own ids, both
        /// power kinds to cable, fence kinds to fence, and anything else, null included, to null.
        /// </summary>
        public static string RouteFamilyId(string kind) => kind switch
        {
            "capnuoc" => Water,
            "thoatnuoc" => Drain,
            "muong" => Channel,
            "dienchinh" or "diennhanh" => Cable,
            _ => IsFenceKind(kind) ? Fence : null
        };
        /// <summary>
        /// Get(null) falls to its discard arm, so an unmapped kind gives null.
        /// </summary>
        public static FamilyDef RouteFamilyOfKind(string kind) => Get(RouteFamilyId(kind));

        public static string RouteKindOfType(TypeDef t)
        {
            // Water, drain and channel each map to one fixed route kind.
            switch (t.Family)
            {
                case Water: return "capnuoc";
                case Drain: return "thoatnuoc";
                case Channel: return "muong";
            }
            // For cable, diennhanh is returned only when the stored kind says so; anything else
            // gives dienchinh.
            if (t.Family == Cable)
                return (t.Value("kind") as string) == "diennhanh" ? "diennhanh" : "dienchinh";
            if (t.Family != Fence)
                return null;
            var kind = t.Value("kind") as string;
            // For fence, the stored kind is kept only if it is a fence kind, else ton. Other
            // families returned null above.
            return kind != null && IsFenceKind(kind) ? kind : "ton";
        }

        public static string SysTypeOfKind(string kind)
        {
            var fam = RouteFamilyOfKind(kind) ?? FenceFamily;
            // Fence and cable system types are keyed by kind and the others by "default", as in
            // their presets. So "capnuoc" gives "sys.pipewater.default", "dienchinh" gives
            // "sys.cable.dienchinh", and null falls back to the fence family and gives
            // "sys.fence.ton".
            return fam.Id is Fence or Cable ? SysId(fam.Id, kind ?? "ton") : SysId(fam.Id, "default");
        }

        /// <summary>
        /// Any kind not listed, fence kinds and null included, is called a fence route.
        /// </summary>
        public static string RouteWord(string kind)
        { return kind switch { "capnuoc" or "thoatnuoc" => "tuyến ống", "muong" => "tuyến mương", "dienchinh" or "diennhanh" => "tuyến cáp", _ => "tuyến rào" }; }

        /// <summary>Tuyến ống cấp nước, ống thoát nước hoặc mương: cùng khuôn, khác kiểu tuyến.</summary>
        private static FamilyDef BuildPipe(string id, string kind, string name, string label)
        {
            // k is the route type of the given kind and supplies defaults, limits, names and
            // colours for this family.
            var k = SiteRouteTypes.Get(kind);
            // ch is true for the channel kind and switches labels and tips from pipe wording to
            // channel wording.
            bool ch = k.Util == Channel;
            var ps = new List<ParamDef>
            {
                new()
                {
                    // UtilSummary multiplies the stored dn by 1000 to print millimetres, so dn is
                    // held in metres: 0.4 prints as 400 mm. Scale 1000 with unit mm matches that.
                    Key = "dn",
                    Name = ch ? "Rộng lòng" : "Đường kính",
                    Group = "Kích thước",
                    Kind = ParamKind.Num,
                    IsType = true,
                    Explicit = true,
                    Def = k.Dn,
                    Min = k.DnMin,
                    Max = k.DnMax,
                    Scale = 1000,
                    Unit = "mm",
                    Tip = ch ? "Rộng lòng mương (mm), vd B400." : "Đường kính ngoài ống (mm), vd HDPE D63, ống thoát D300."
                },
                new()
                {
                    Key = "material",
                    Name = "Vật liệu",
                    Group = "Vật liệu, màu",
                    Kind = ParamKind.Text,
                    IsType = true,
                    Auto = true,
                    Tip = (ch ? "Vật liệu mương, vd bê tông cốt thép, gạch xây." : "Vật liệu ống, vd HDPE, PPR, uPVC, gang cầu, bê tông ly tâm.") + " Để trống: " + k.PipeName.ToLower(Vn) + "."
                },
                Col("color", ch ? "Màu mương" : "Màu ống", "Vật liệu, màu", null, ch ? "Màu mương trong vùng 3D." : "Màu ống trong vùng 3D.", null, _ => k.PipeColor)
            };
            // One system type, "default", holding only dn, and Fix through a SiteRouteHost of this
            // kind. The preview is chosen by id, with channel as the fallback.
            return Make(id, name, UtilGroup, label, ps, v => RoundTrip(ps, new SiteRouteHost(new SiteRoute { Id = "sr_type", Type = kind, Pts = TwoPts() }), v), new[] { ("default", new Dictionary<string, object> { ["dn"] = k.Dn }) }, "default", UtilName, UtilSummary, UtilInfo, null,
                id == Water ? (TypeDraw)TypePreview.DrawWater : id == Drain ? (TypeDraw)TypePreview.DrawDrain : (TypeDraw)TypePreview.DrawChannel);

            // Local functions close over k and ch, so each of the three families keeps its own
            // route type.
            string UtilName(IReadOnlyDictionary<string, object> v)
            {
                // k.UtilName builds the name from dn and material, and a colour is appended only
                // when set.
                var s = k.UtilName(Dv(v, "dn", k.Dn), Sv(v, "material"));
                var color = Sv(v, "color");
                if (!string.IsNullOrEmpty(color))
                    s += ", màu " + ColorName(color).ToLower(Vn);
                return s;
            }

            string UtilSummary(IReadOnlyDictionary<string, object> v)
            {
                // dn 0.063 on a water pipe prints "đường kính 63 mm", with no decimals.
                var s = k.Name + ", " + (ch ? "rộng lòng " : "đường kính ") + F(Dv(v, "dn", k.Dn) * 1000.0, 0) + " mm";
                var material = Sv(v, "material");
                if (!string.IsNullOrEmpty(material))
                    s += ", " + material;
                var color = Sv(v, "color");
                if (!string.IsNullOrEmpty(color))
                    s += ", màu " + ColorName(color).ToLower(Vn);
                return s;
            }

            IEnumerable<(string, string)> UtilInfo(IReadOnlyDictionary<string, object> v)
            {
                yield return ("Mô tả", k.Hint);
                yield return (k.PostName, "2 đầu, mọi góc và theo khoảng cách dọc tuyến");
                // HLabel loses its " (m)" suffix before it is lower-cased into the sentence.
                yield return ("Thông số đối tượng", "Tuyến, " + k.HLabel.Replace(" (m)", "").ToLower(Vn) + ", khoảng cách " + k.PostName.ToLower(Vn) + ", ngày thi công: sửa ở từng tuyến");
            }
        }

        /// <summary>Tuyến cáp điện: kiểu chính hay nhánh, loại cáp, màu, loại tủ điện rải theo tuyến.</summary>
        private static FamilyDef BuildCable()
        {
            // Power route types are the cable variants.
            var variants = SiteRouteTypes.All.Where(k => k.IsPower).ToList();
            // The first variant is the default kind, the default type key and the source of the
            // default cable text.
            var d = variants[0];
            // The cable text parameter uses the Cable constant as its key, so values hold it under
            // "cable", the same string as the family id.
            var ps = new List<ParamDef>
            {
                Opt("kind", "Kiểu tuyến điện", "Cáp", d.Id, variants.Select(k => (k.Id, k.Name)), "Tuyến điện chính (trục cấp điện cho cả công trường) hoặc tuyến nhánh vào bãi gia công, lán trại. Đổi kiểu thì mọi tuyến cùng loại đổi theo."),
                Word(Cable, "Loại cáp", "Cáp", d.CableDef, "Loại, tiết diện cáp ghi bảng thống kê (vd CVV 4x25 mm², Cu/XLPE/PVC 3x35+1x16 mm²). Tối đa 40 ký tự."),
                Col("color", "Màu cáp", "Cáp", null, "Màu cáp trong vùng 3D.", null, v => SiteRouteTypes.Get(KindIn(v, d.Id)).PipeColor),
                new()
                {
                    Key = "boxType",
                    Name = "Loại tủ rải",
                    Group = "Tủ điện",
                    Kind = ParamKind.Text,
                    IsType = true,
                    Auto = true,
                    Tip = "Loại tủ điện (Family Tủ điện) tuyến rải lên cột: gõ tên loại. Để trống: Tủ điện phân phối treo cột. Đổi loại tủ rải xong thì bấm Rải lại tủ điện của tuyến.",
                    Show = v => ElecTypeText(v as string),
                    Read = ReadElecType
                }
            };
            // Fix builds the temporary route with the chosen kind. There is one preset per power
            // variant, each with its kind and default cable text.
            return Make(Cable, "Cáp điện", UtilGroup, "Loại cáp điện", ps, v => RoundTrip(ps, new SiteRouteHost(new SiteRoute { Id = "sr_type", Type = KindIn(v, d.Id), Pts = TwoPts() }), v),
                variants.Select(x => (x.Id, new Dictionary<string, object> { ["kind"] = x.Id, [Cable] = x.CableDef })), d.Id,
                v => { var k = SiteRouteTypes.Get(KindIn(v, d.Id)); var s = (k.Id == "diennhanh" ? "Cáp nhánh " : "Cáp chính ") + (Sv(v, Cable) ?? k.CableDef); var color = Sv(v, "color"); if (!string.IsNullOrEmpty(color)) s += ", màu " + ColorName(color).ToLower(Vn); return s; },
                v => { var k = SiteRouteTypes.Get(KindIn(v, d.Id)); var s = k.Name + ", cáp " + (Sv(v, Cable) ?? k.CableDef); var color = Sv(v, "color"); if (!string.IsNullOrEmpty(color)) s += ", màu " + ColorName(color).ToLower(Vn); return s; },
                CableInfo,
                null, TypePreview.DrawCable);

            IEnumerable<(string, string)> CableInfo(IReadOnlyDictionary<string, object> v)
            {
                var k = SiteRouteTypes.Get(KindIn(v, d.Id));
                yield return ("Mô tả", k.Hint);
                yield return (k.PostName, "2 đầu, mọi góc và theo khoảng cách dọc tuyến");
                // Goes through ElecTypeText, so a blank value reads as the default hanging
                // cabinet.
                yield return ("Tủ điện rải theo tuyến", ElecTypeText(Sv(v, "boxType")));
                yield return ("Thông số đối tượng", "Tuyến, cao treo dây, khoảng cách cột, cách rải (số tủ, khoảng cách), ngày thi công: sửa ở từng tuyến");
            }
        }

        // =================================================================
        //  DANH SÁCH FAMILY
        // =================================================================
        public static IReadOnlyList<SiteRouteType> FenceKinds { get; } = SiteRouteTypes.All.Where(k => !k.IsUtil).ToList();
        /// <summary>
        /// Static initializers run in declaration order. FenceKinds is set before BuildFence reads
        /// it, LedModes before BuildGate and BuildText use it, and every family before All collects
        /// them.
        /// </summary>
        public static FamilyDef FenceFamily { get; } = BuildFence();
        public static FamilyDef RoadFamily { get; } = BuildRoad();
        public static FamilyDef GateFamily { get; } = BuildGate();
        public static FamilyDef LedFamily { get; } = BuildLed();
        public static FamilyDef TextFamily { get; } = BuildText();
        public static FamilyDef WaterFamily { get; } = BuildPipe(Water, "capnuoc", "Ống cấp nước", "Loại ống cấp nước");
        public static FamilyDef DrainFamily { get; } = BuildPipe(Drain, "thoatnuoc", "Ống thoát nước", "Loại ống thoát nước");
        public static FamilyDef ChannelFamily { get; } = BuildPipe(Channel, "muong", "Mương thoát nước", "Loại mương");
        public static FamilyDef CableFamily { get; } = BuildCable();
        public static FamilyDef ElecFamily { get; } = BuildElec();
        /// <summary>
        /// All lists the families as fence, gate, road, LED, text, water, drain, channel, cable and
        /// cabinet, which is not the property order.
        /// </summary>
        public static IReadOnlyList<FamilyDef> All { get; } = new[] { FenceFamily, GateFamily, RoadFamily, LedFamily, TextFamily, WaterFamily, DrainFamily, ChannelFamily, CableFamily, ElecFamily };
    }
}
