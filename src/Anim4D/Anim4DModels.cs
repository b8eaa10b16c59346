/*
 * Holds the serializable model of an animation project: a document with scene objects, shared
 * paths and an optional camera track, each with keyframes and extension data so unknown JSON
 * fields survive a round trip. Loading goes through Parse, which deserializes with the shared
 * options and then calls Normalize down the tree, dropping or repairing bad entries so later code
 * sees sorted keys, finite times and clamped ranges. Helper types switch coordinates between z-up
 * and y-up frames, evaluate named easing curves and read doubles leniently, turning bad numbers
 * into 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D
{
    // --------------------------------------------------------------------------
    //  Mô hình dự án (file .innoanim).
    //
    //  Toạ độ = CANVAS viewer (y-up), đổi qua AnimCoords.
    //
    //  Đọc khoan dung:
    //    * camelCase, bỏ qua trường null.
    //    * Trường không rõ tên → ExtensionData (round-trip nguyên văn), không bao
    //      giờ là lỗi. JSON hỏng → failed=true (báo người dùng).
    //    * Số lệch kiểu / thiếu → AnimLenientDoubleConverter (0) / NumberHandling.
    // --------------------------------------------------------------------------

    public sealed class AnimSceneDoc
    {
        public const string SchemaName = "innoanim/1";

        /// <summary>
        /// The default equals SchemaName, but a parsed file keeps whatever value it holds;
        /// Normalize does not check it.
        /// </summary>
        public string Schema { get; set; } = "innoanim/1";
        public double Duration { get; set; } = 20;   // giây, đồng hồ 4D
        public AnimCameraTrack Camera { get; set; }  // null = không điều khiển
        public List<AnimSceneObject> Objects { get; set; } = new();

        /// <summary>
        /// Kept null rather than empty: Normalize turns an empty list into null, and
        /// WhenWritingNull then omits it from the JSON.
        /// </summary>
        public List<AnimPath> Paths { get; set; }

        /// <summary>
        /// Collects JSON properties that match no member; ToJson writes them back unchanged.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
        public string BaseLevel { get; set; }

        /// <summary>
        /// Parse and ToJson both use these options, and Clone depends on that symmetry. The
        /// converter applies to every double member.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            // Số hỏng/thiếu → 0.
            Converters = { new AnimLenientDoubleConverter() },
        };

        /// <summary>
        /// Returns the lowest free "o" number, so gaps are reused: with o1 and o3 present the
        /// result is "o2".
        /// </summary>
        public string NewObjectId() => NewId("o", id => Objects.Any(o => o.Id == id));

        // Miền id "p" cho đường, tách khỏi vật ("o").
        public string NewPathId() => NewId("p", id => Paths != null && Paths.Any(p => p.Id == id));

        /// <summary>
        /// Returns null for a null or empty id, when Paths is null, or when no path matches.
        /// </summary>
        public AnimPath PathById(string id) => string.IsNullOrEmpty(id) ? null
            : Paths?.FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// Tries prefix+1 through prefix+9999. Only when all are taken does it fall back to eight
        /// hex characters of a GUID, which is not checked against taken.
        /// </summary>
        private static string NewId(string prefix, System.Func<string, bool> taken)
        {
            for (int i = 1; i < 10000; i++)
            {
                string id = prefix + i;
                if (!taken(id)) return id;
            }
            return prefix + System.Guid.NewGuid().ToString("N")[..8];
        }

        /// <summary>
        /// Deep copy by JSON round trip, so the copy is also normalized and keeps extension data,
        /// but members marked JsonIgnore are not carried as such.
        /// </summary>
        public AnimSceneDoc Clone() => Parse(ToJson());

        /// <summary>
        /// Tolerant load: returns a normalized doc; <paramref name="failed"/> is set when
        /// <paramref name="json"/> isn't a parseable project (so the UI can say so instead of
        /// silently showing an empty scene).
        /// </summary>
        public static AnimSceneDoc Parse(string json)
        {
            return Parse(json, out _);
        }

        public static AnimSceneDoc Parse(string json, out bool failed)
        {
            failed = false;
            // Blank input gives a default document with failed left false, unlike malformed JSON.
            if (string.IsNullOrWhiteSpace(json)) return new AnimSceneDoc();
            try
            {
                // A JSON literal null deserializes to null, which is replaced by a default
                // document.
                var doc = JsonSerializer.Deserialize<AnimSceneDoc>(json, JsonOpts) ?? new AnimSceneDoc();
                doc.Normalize();
                return doc;
            }
            catch
            {
                // Any exception, from the serializer or from Normalize, ends here and yields an
                // empty default document.
                failed = true;
                return new AnimSceneDoc();
            }
        }

        public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

        public void Normalize()
        {
            Objects ??= new List<AnimSceneObject>();
            // A whitespace-only level becomes null, so it is left out when written.
            BaseLevel = string.IsNullOrWhiteSpace(BaseLevel) ? null : BaseLevel;
            // NaN, infinity, zero and negative durations all fall back to 20.
            if (!double.IsFinite(Duration) || Duration <= 0) Duration = 20;
            foreach (var o in Objects) o.Normalize();
            if (Paths != null)
            {
                // Paths without an id are dropped first, because p.Normalize copies Id into an
                // empty Name and paths are looked up by id.
                Paths.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Id));
                foreach (var p in Paths) p.Normalize();
                if (Paths.Count == 0) Paths = null;
            }
            if (Camera != null)
            {
                Camera.Normalize();
                // A camera is kept when it has extension data even with no valid keys, so its
                // unknown fields still round-trip.
                if (Camera.Keys.Count == 0 && Camera.Extra == null) Camera = null; // track rỗng không nghĩa gì
            }
        }
    }

    public sealed class AnimSceneObject
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Lib { get; set; } = "";
        public string Place { get; set; } = "free";                         // free | model
        public double[] Pos { get; set; } = new double[3];                  // y-up canvas, mét

        public double Yaw { get; set; }

        public List<AnimFx> Fx { get; set; }
        public string Drive { get; set; }
        public List<AnimFollow> Follow { get; set; }
        public List<AnimAttach> Attach { get; set; }
        public List<int> Elem { get; set; }                 // mã cấu kiện
        public string Site { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        public List<AnimKey> Keys { get; set; } = new();

        public void Normalize()
        {
            Keys ??= new();
            // An array shorter than 3 becomes the zero vector; longer arrays are kept as they are.
            Pos = Pos is { Length: >= 3 } ? Pos : new double[3];
            Site = string.IsNullOrWhiteSpace(Site) ? null : Site.Trim();
            // A site object is forced to free placement with no path following and no element
            // list, so IsElem is false for it.
            if (Site != null) { Place = "free"; Follow = null; Elem = null; }   // site: đứng yên
            if (Elem != null)
            {
                // Negatives go, duplicates collapse and the rest is sorted: [5, -1, 3, 5] becomes
                // [3, 5].
                Elem = Elem.Where(x => x >= 0).Distinct().OrderBy(x => x).ToList();
                if (Elem.Count == 0) Elem = null;
                else { Place = "free"; Follow = null; }    // cấu kiện: đứng im, không đi theo đường
            }
            // Keys without a finite time are removed and the rest sorted by time; List.Sort is not
            // stable, so keys with equal times may swap.
            Keys.RemoveAll(k => k == null || !double.IsFinite(k.T));
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
            foreach (var k in Keys)
                if (k.Tgt != null && !k.Tgt.Valid) k.Tgt = null;
            if (Follow != null)
            {
                // A segment needs a path id and finite times; whether that path exists is not
                // checked here.
                Follow.RemoveAll(f => f == null || string.IsNullOrWhiteSpace(f.Path)
                    || !double.IsFinite(f.T0) || !double.IsFinite(f.T1));
                foreach (var f in Follow)
                {
                    // A reversed interval collapses to a point: T0 = 5, T1 = 3 gives T1 = 5. U0
                    // and U1 are clamped to [0, 1] but not swapped when U0 > U1.
                    if (f.T1 < f.T0) f.T1 = f.T0;
                    f.U0 = double.IsFinite(f.U0) ? System.Math.Clamp(f.U0, 0, 1) : 0;
                    f.U1 = double.IsFinite(f.U1) ? System.Math.Clamp(f.U1, 0, 1) : 1;
                }
                Follow.Sort((a, b) => a.T0.CompareTo(b.T0));
                if (Follow.Count == 0) Follow = null;
            }
            if (Attach != null)
            {
                // Attachments to the object's own Id are removed along with null targets and
                // non-finite start times.
                string self = Id;
                Attach.RemoveAll(a => a == null || string.IsNullOrWhiteSpace(a.To)
                    || a.To == self || !double.IsFinite(a.T0));
                foreach (var a in Attach)
                {
                    // T1 before T0 is pulled up to T0 (T0 = 4, T1 = 2 gives 4); a non-finite T1
                    // becomes null.
                    a.T0 = System.Math.Max(0, a.T0);
                    if (a.T1 is { } t1 && (!double.IsFinite(t1) || t1 < a.T0)) a.T1 = double.IsFinite(t1) ? a.T0 : null;
                    // Any mode other than "rigid", including null, becomes "move".
                    if (a.Mode != "rigid") a.Mode = "move";
                }
                Attach.Sort((a, b) => a.T0.CompareTo(b.T0));
                if (Attach.Count == 0) Attach = null;
            }
        }

        /// <summary>
        /// Computed flags, excluded from JSON; a "model" object reports no following even when
        /// segments exist.
        /// </summary>
        [JsonIgnore] public bool HasFollow => Place != "model" && Follow is { Count: > 0 };
        [JsonIgnore] public bool HasAttach => Attach is { Count: > 0 };
        [JsonIgnore] public bool IsElem => Elem is { Count: > 0 };
        [JsonIgnore] public bool IsSite => !string.IsNullOrEmpty(Site);

        /// <summary>
        /// A view over Fx: the getter returns the first "stagger" entry; the setter removes every
        /// "stagger" entry, adds the value with its Type forced to "stagger", and sets Fx to null
        /// if it ends up empty, so assigning null removes the effect.
        /// </summary>
        [JsonIgnore]
        public AnimFx Stagger
        {
            get => Fx?.FirstOrDefault(f => f.Type == "stagger");
            set
            {
                Fx ??= new List<AnimFx>();
                Fx.RemoveAll(f => f.Type == "stagger");
                if (value != null) { value.Type = "stagger"; Fx.Add(value); }
                if (Fx.Count == 0) Fx = null;
            }
        }
    }

    public sealed class AnimKeyTarget
    {
        public string Kind { get; set; } = "crane";        // "crane" | "hoist"
        public double[] P { get; set; }
        public double? Y { get; set; }
        public string Cage { get; set; }
        public bool Lvl { get; set; } = true;

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        /// <summary>
        /// A target whose Kind is neither "crane" nor "hoist" is invalid, so
        /// AnimSceneObject.Normalize drops it.
        /// </summary>
        [JsonIgnore]
        public bool Valid => Kind switch
        {
            "crane" => P != null && P.Length >= 3 && P.Take(3).All(double.IsFinite),
            "hoist" => Y is { } y && double.IsFinite(y),
            _ => false,
        };

        /// <summary>
        /// Reads p[0] to p[2], so p needs at least three elements; each is rounded to three
        /// decimals.
        /// </summary>
        public static AnimKeyTarget Crane(double[] p, bool lvl = true)
            => new() { Kind = "crane", P = new[] { System.Math.Round(p[0], 3), System.Math.Round(p[1], 3), System.Math.Round(p[2], 3) }, Lvl = lvl };

        public static AnimKeyTarget Hoist(string cage, double y, bool lvl)
            => new() { Kind = "hoist", Cage = string.IsNullOrEmpty(cage) ? null : cage,
                       Y = System.Math.Round(y, 3), Lvl = lvl };
    }

    public sealed class AnimKey
    {
        public double T { get; set; }
        public bool? Show { get; set; }                 // null = không chạm
        public double[] Move { get; set; }              // toạ độ canvas viewer
        public string Ease { get; set; }                 // cách đi tới key này
        public Dictionary<string, double> J { get; set; }
        public AnimKeyTarget Tgt { get; set; }
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    public sealed class AnimCameraTrack
    {
        public List<AnimCamKey> Keys { get; set; } = new();
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        public void Normalize()
        {
            Keys ??= new();
            // A key survives only with a finite time and at least three finite components in both
            // P and Tgt; Fov is not checked.
            Keys.RemoveAll(k => k == null || !double.IsFinite(k.T) || !Valid(k.P) || !Valid(k.Tgt));
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
        }

        private static bool Valid(double[] v) => v is { Length: >= 3 } && v.Take(3).All(double.IsFinite);

        /// <summary>
        /// Matches within 0.01 of t, so t = 3.005 finds a key at 3.0; with sorted keys the earliest
        /// match wins, and null means none.
        /// </summary>
        public AnimCamKey KeyAt(double t) => Keys.FirstOrDefault(k => System.Math.Abs(k.T - t) < 0.01);
    }

    public sealed class AnimCamKey
    {
        public double T { get; set; }
        public double[] P { get; set; } = new double[3];
        public double[] Tgt { get; set; } = new double[3];
        public double? Fov { get; set; }
        public string Ease { get; set; }
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    public sealed class AnimPath
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<double[]> Pts { get; set; } = new();
        public string Spline { get; set; }                // null = centripetal
        public double? Radius { get; set; }               // fillet only
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        public const string Fillet = "fillet";
        public const string Smooth = "centripetal";
        public const double DefaultRadius = 6;

        public void Normalize()
        {
            Pts ??= new();
            // Points need three finite coordinates; any extra components are kept.
            Pts.RemoveAll(p => p == null || p.Length < 3
                || !double.IsFinite(p[0]) || !double.IsFinite(p[1]) || !double.IsFinite(p[2]));
            if (string.IsNullOrWhiteSpace(Name)) Name = Id;
            // A radius that is zero, negative or not finite becomes null.
            if (Radius is { } r && (!double.IsFinite(r) || r <= 0)) Radius = null;
        }

        /// <summary>
        /// Sums straight segment lengths in point order, ignoring Spline: (0,0,0), (3,4,0),
        /// (3,4,12) gives 5 + 12 = 17. Fewer than two points gives 0.
        /// </summary>
        public double PolylineLength()
        {
            double s = 0;
            for (int i = 1; i < Pts.Count; i++)
            {
                double dx = Pts[i][0] - Pts[i - 1][0], dy = Pts[i][1] - Pts[i - 1][1], dz = Pts[i][2] - Pts[i - 1][2];
                s += System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return s;
        }
    }

    public sealed class AnimFollow
    {
        public string Path { get; set; } = "";
        public double T0 { get; set; }
        /// <summary>
        /// With these defaults a segment runs over the whole path (U 0 to 1) from time 0 to 10.
        /// </summary>
        public double T1 { get; set; } = 10;
        public double U0 { get; set; }
        public double U1 { get; set; } = 1;
        public bool Reverse { get; set; }
        public string Ease { get; set; }
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    public sealed class AnimAttach
    {
        public string To { get; set; } = "";
        public string Mode { get; set; } = "move";       // move | rigid
        public double T0 { get; set; }
        public double? T1 { get; set; }                  // null = đến hết
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    public sealed class AnimFx
    {
        public double T0 { get; set; }
        /// <summary>
        /// Defaults to "stagger", the type the Stagger property looks for.
        /// </summary>
        public string Type { get; set; } = "stagger";
        public string Mode { get; set; } = "drop";
        public double T1 { get; set; } = 10;
        public double Dur { get; set; } = 1;
        public string By { get; set; } = "step";
        public double Dist { get; set; } = 2;
        public string Dir { get; set; } = "+x";
        public string Ease { get; set; }
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    /// <summary>Số đọc lỏng: số hỏng, không hữu hạn hoặc sai kiểu → 0.</summary>
    public sealed class AnimLenientDoubleConverter : JsonConverter<double>
    {
        /// <summary>
        /// Lets JSON null reach Read, so a null in a plain double member becomes 0 instead of
        /// failing.
        /// </summary>
        public override bool HandleNull => true;

        public override double Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // A finite number token is returned as is; one that comes out non-finite falls through
            // to 0.
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var d) && double.IsFinite(d))
                return d;
            // Strings parse with the invariant culture, so "1.5" gives 1.5; "NaN" parses but is
            // rejected as not finite.
            if (reader.TokenType == JsonTokenType.String
                && double.TryParse(reader.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var s)
                && double.IsFinite(s))
                return s;
            // An object or array is skipped whole so the reader ends on the value's closing token,
            // as a converter must; it then reads as 0.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                reader.Skip();
            return 0;
        }

        /// <summary>
        /// JSON number syntax has no NaN or infinity, so such values are written as 0.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WriteNumberValue(double.IsFinite(value) ? value : 0);
    }

    /// <summary>
    /// Đổi toạ độ app (z-up) ↔ viewer (y-up).
    /// </summary>
    public static class AnimCoords
    {
        /// <summary>
        /// App (X, Y, Z) maps to viewer (X, Z, -Y): (1, 2, 3) becomes (1, 3, -2). ToRevit is the
        /// exact inverse, taking (1, 3, -2) back to (1, 2, 3).
        /// </summary>
        public static (double x, double y, double z) ToViewer(double X, double Y, double Z)
            => (X, Z, -Y);

        public static (double x, double y, double z) ToRevit(double x, double y, double z)
            => (x, -z, y);
    }

    public static class AnimEase
    {
        public const string Default = "inOutSine";

        /// <summary>
        /// u is clamped to [0, 1] first; a null name is treated as "linear", and an unknown name
        /// also falls to the linear arm. For the default curve, u = 0.25 gives (1 - cos(π/4)) / 2 ≈
        /// 0.146; "step" stays 0 until u reaches 1; "outBack" passes 1 before arriving, about 1.014
        /// at u = 0.9.
        /// </summary>
        public static double Apply(string name, double u)
        {
            u = System.Math.Clamp(u, 0, 1);
            return (name ?? "linear") switch
            {
                "step" => u >= 1 ? 1 : 0,
                "inQuad" => u * u,
                "outQuad" => u * (2 - u),
                "inOutQuad" => u < .5 ? 2 * u * u : -1 + (4 - 2 * u) * u,
                "easeIn" or "inCubic" => u * u * u,
                "easeOut" or "outCubic" => (u - 1) * (u - 1) * (u - 1) + 1,
                "easeInOut" or "inOutCubic" => u < .5 ? 4 * u * u * u : (u - 1) * (2 * u - 2) * (2 * u - 2) + 1,
                "inSine" => 1 - System.Math.Cos(u * System.Math.PI / 2),
                "outSine" => System.Math.Sin(u * System.Math.PI / 2),
                Default => -(System.Math.Cos(System.Math.PI * u) - 1) / 2,
                "outBack" => 1 + 2.70158 * (u - 1) * (u - 1) * (u - 1) + 1.70158 * (u - 1) * (u - 1),
                _ => u,
            };
        }

        /// <summary>
        /// A subset of the names Apply accepts, each paired with a display label, with the default
        /// listed first.
        /// </summary>
        public static IReadOnlyList<AnimChoice> Choices { get; } = new[]
        {
            new AnimChoice(Default, "Êm (chậm đầu, chậm cuối)"),
            new AnimChoice("linear", "Đều"),
            new AnimChoice("inQuad", "Nhanh dần"),
            new AnimChoice("outQuad", "Chậm dần"),
            new AnimChoice("outBack", "Nảy nhẹ khi tới"),
            new AnimChoice("step", "Nhảy (giữ rồi đổi)"),
        };
    }

    /// <summary>Trạng thái vật tại một thời điểm.</summary>
    public sealed class AnimPose
    {
        public bool Show { get; set; } = true;
        /// <summary>
        /// Move here has four slots, while AnimKey.Move has no set length.
        /// </summary>
        public double[] Move { get; set; } = new double[4];
        public Dictionary<string, double> J { get; set; } = new();

        /// <summary>
        /// Copies the array and the dictionary so changes to the copy never reach this pose.
        /// </summary>
        public AnimPose Clone() => new()
        {
            Show = Show,
            Move = (double[])Move.Clone(),
            J = new Dictionary<string, double>(J),
        };

        /// <summary>
        /// Copies Move and J for the same reason; the new key has no target and no extension data.
        /// </summary>
        public AnimKey ToKey(double t, string ease) => new()
        {
            T = t, Ease = ease, Show = Show, Move = (double[])Move.Clone(),
            J = new Dictionary<string, double>(J),
        };
    }
}
