/*
 * Exposes each excavation pit's shoring as type hosts: one kingpost host per pit plus one host per
 * shoring level, addressed by the string ids "kp:<pid>" and "shore:<pid>:<index>". ShoreHost.Of
 * enumerates the hosts of a pit, and ShoreHost.Find parses an id back into a fresh host, returning
 * null when the pit, its shoring or the level index is missing. Hosts keep only the pit and an
 * index and go through Pit.Shoring on every access, so they read and write the live document
 * rather than a copy. ShoreTypeSource is the singleton that routes generic calls to these hosts by
 * type test and takes its selector handling from TerrainTypeSource.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GalvoFen.Browsers;
using GalvoFen.Terrain;

namespace GalvoFen.Types
{
    /// <summary>
    /// Host kiểu cho khối chắn đất & shoring của một hố đào: kingpost hoặc một tầng chống.
    /// </summary>
    public abstract class ShoreHost : ITypeHost
    {
        /// <summary>Tiền tố host kingpost.</summary>
        public const string KpPrefix = "kp:";
        /// <summary>Tiền tố host tầng chống: shore:&lt;pid&gt;:&lt;chỉ số&gt;.</summary>
        public const string LevelPrefix = "shore:";

        protected ShoreHost(TerrainPit pit) { Pit = pit; }

        public TerrainPit Pit { get; }
        public string Name => Pit.Name;
        /// <summary>Shoring đang bật và hố cho phép chống.</summary>
        public bool Active => Pit.Shoring is { On: true } && Pit.CanShore;

        public static string KpId(string pitId) => KpPrefix + pitId;
        /// <summary>
        /// For example, pit "p1" with index 2 gives "shore:p1:2". Invariant culture keeps the
        /// digits locale-independent, so Find can parse them back.
        /// </summary>
        public static string LevelId(string pitId, int index)
            => LevelPrefix + pitId + ":" + index.ToString(CultureInfo.InvariantCulture);

        /// <summary>Mọi host của một hố: kp + từng tầng.</summary>
        public static IEnumerable<ShoreHost> Of(TerrainPit p)
        {
            TerrainShoring s = p.Shoring;
            // A pit without shoring yields no hosts, not even a kingpost. Otherwise the kingpost
            // comes first, then the levels in index order.
            if (s == null) yield break;
            yield return new ShoreKpHost(p);
            for (int i = 0; i < s.Levels.Count; i++) yield return new ShoreLevelHost(p, i);
        }

        /// <summary>Tra host theo id.</summary>
        public static ShoreHost? Find(TerrainDoc doc, string? id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (id.StartsWith(KpPrefix, System.StringComparison.Ordinal))
            {
                // Everything after "kp:" is taken as the pit id.
                string pid = id.Substring(KpPrefix.Length);
                TerrainPit? p0 = doc.Pits.FirstOrDefault(x => x.Id == pid);
                return p0?.Shoring != null ? new ShoreKpHost(p0) : null;
            }
            if (id.StartsWith(LevelPrefix, System.StringComparison.Ordinal))
            {
                // Splitting at the last colon lets pit ids contain colons: "shore:a:b:3" gives pit
                // id "a:b" and index 3.
                int cut = id.LastIndexOf(':');
                // "shore:" has length 6. A cut of 5 means the only colon is the prefix's own, and
                // a cut of 6 would leave an empty pit id, so both are rejected.
                if (cut <= LevelPrefix.Length) return null;
                // NumberStyles.None accepts only plain digits, so a sign, whitespace or an
                // overflowing number all fail the parse.
                if (!int.TryParse(id.Substring(cut + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int idx))
                    return null;
                string pid = id.Substring(LevelPrefix.Length, cut - LevelPrefix.Length);
                TerrainPit? p1 = doc.Pits.FirstOrDefault(x => x.Id == pid);
                // The index is checked against the level count at lookup time. A host built later
                // is not rechecked.
                return p1?.Shoring != null && idx >= 0 && idx < p1.Shoring.Levels.Count
                    ? new ShoreLevelHost(p1, idx) : null;
            }
            return null;
        }

        public abstract string Id { get; }
        public abstract string Label { get; }
        public abstract IReadOnlyList<FamilyDef> Families { get; }
        public abstract IReadOnlyList<string> FieldKeys { get; }
        public abstract string? GetTypeId(string family);
        public abstract void SetTypeId(string family, string id);
        public abstract object? GetField(string key);
        public abstract void SetField(string key, object? v);
    }

    /// <summary>Host kingpost — một mỗi hố.</summary>
    public sealed class ShoreKpHost : ShoreHost
    {
        public ShoreKpHost(TerrainPit pit) : base(pit) { }
        /// <summary>
        /// Assumes Pit.Shoring is non-null, which Of and Find check when they create a host.
        /// </summary>
        private TerrainShoring S => Pit.Shoring!;
        public override string Id => $"{KpPrefix}{Pit.Id}";
        public override string Label => "kingpost của hố \"" + Pit.Name + "\"";
        public override IReadOnlyList<FamilyDef> Families => ShoringFamilies.KpOnly;
        private static readonly string[] Keys = { "kpSec" };
        public override IReadOnlyList<string> FieldKeys => Keys;
        /// <summary>
        /// Only the family "kp" is recognised. Other families read null, and writes to them are
        /// ignored.
        /// </summary>
        public override string? GetTypeId(string family) => family == "kp" ? S.KpTypeId : null;
        public override void SetTypeId(string family, string id)
        {
            if (family == "kp") S.KpTypeId = id;
        }
        public override object? GetField(string key) => key switch
        {
            "kpSec" => S.KpSec,
            _ => null,
        };
        public override void SetField(string key, object? v)
        {
            // Any non-string value, including null, resets the section to "H400".
            if (key == "kpSec") S.KpSec = v as string ?? "H400";
        }
    }

    /// <summary>Host tầng chống — chỉ số trong Shoring.Levels.</summary>
    public sealed class ShoreLevelHost : ShoreHost
    {
        public ShoreLevelHost(TerrainPit pit, int index) : base(pit) { Index = index; }
        public int Index { get; }
        /// <summary>
        /// The level is indexed afresh on each access, so Index must still be within Levels
        /// whenever a member is used.
        /// </summary>
        public TerrainShoreLevel Level => Pit.Shoring!.Levels[Index];
        public override string Id => LevelId(Pit.Id, Index);
        public override string Label => "tầng chống " + (Index + 1).ToString(CultureInfo.InvariantCulture)
                                        + " của hố \"" + Pit.Name + "\"";
        public override IReadOnlyList<FamilyDef> Families => ShoringFamilies.LevelFams;
        private static readonly string[] Keys = { "sec", "dbl", "wsec", "wdbl", "brkKind", "brkSeat", "brkBrace" };
        public override IReadOnlyList<string> FieldKeys => Keys;
        public override string? GetTypeId(string family) => family switch
        {
            "strut" => Level.StrutTypeId,
            "waler" => Level.WalerTypeId,
            "brk" => Level.BrkTypeId,
            _ => null,
        };
        public override void SetTypeId(string family, string id)
        {
            switch (family)
            {
                case "strut": Level.StrutTypeId = id; break;
                case "waler": Level.WalerTypeId = id; break;
                case "brk": Level.BrkTypeId = id; break;
            }
        }
        public override object? GetField(string key)
        {
            TerrainShoreLevel l = Level;
            return key switch
            {
                "sec" => l.Sec,
                "dbl" => l.Dbl,
                "wsec" => l.Wsec,
                "wdbl" => l.Wdbl ?? l.Dbl,                                        // wdbl ?? dbl
                "brkKind" => l.BrkKind,                                          // plate/v
                "brkSeat" => l.BrkSeat,
                "brkBrace" => l.BrkBrace,
                _ => null,
            };
        }
        public override void SetField(string key, object? v)
        {
            TerrainShoreLevel l = Level;
            switch (key)
            {
                case "sec": l.Sec = v as string ?? "H400"; break;
                // Only a boxed boolean true sets this. Any other value, including null or the
                // string "true", stores false.
                case "dbl": l.Dbl = v is true; break;
                // A non-string value makes the waler section copy the level's current Sec.
                case "wsec": l.Wsec = v as string ?? l.Sec; break;
                case "wdbl": l.Wdbl = v is true; break;
                // Only "plate" or "v" is kept. Any other value clears the bracket kind to null.
                case "brkKind": l.BrkKind = v as string is { } k && (k == "plate" || k == "v") ? k : null; break;
                // Seat and brace accept only keys of ShoringFamilies.Angles. An unknown or
                // non-string value clears the field to null.
                case "brkSeat": l.BrkSeat = v as string is { } g && ShoringFamilies.Angles.ContainsKey(g) ? g : null; break;
                case "brkBrace": l.BrkBrace = v as string is { } c && ShoringFamilies.Angles.ContainsKey(c) ? c : null; break;
            }
        }
    }

    /// <summary>
    /// Nguồn kiểu cho khối chắn đất & shoring. Id "shore", thứ tự 20.
    /// </summary>
    public sealed class ShoreTypeSource : TypeSource
    {
        /// <summary>
        /// Single shared instance; the private constructor prevents any others.
        /// </summary>
        public static ShoreTypeSource Instance { get; } = new ShoreTypeSource();
        private ShoreTypeSource() { }

        public override string Id => "shore";
        public override int Order => 20;
        public override TypeHostStore Store => TerrainHostStore.Instance;
        public override IReadOnlyList<FamilyDef> Families => ShoringFamilies.All;

        private static readonly string[] Words = { "hố", "tầng chống" };
        public override IReadOnlyList<string> UseWords => Words;

        /// <summary>
        /// Ownership is decided purely by type, so every kingpost and level host belongs to this
        /// source.
        /// </summary>
        public override bool Owns(ITypeHost h) => h is ShoreHost;

        /// <summary>
        /// Any document that is not a TerrainDoc yields no hosts. Pits without shoring add nothing
        /// because Of yields nothing for them.
        /// </summary>
        public override IEnumerable<ITypeHost> Hosts(object? doc)
            => doc is TerrainDoc d ? d.Pits.SelectMany(ShoreHost.Of) : System.Linq.Enumerable.Empty<ITypeHost>();

        public override ITypeHost? Find(object? doc, string? id)
            => doc is TerrainDoc d ? ShoreHost.Find(d, id) : null;

        public override IReadOnlyList<FamilyDef> FamiliesOf(ITypeHost h)
            => h is ShoreHost s ? s.Families : System.Array.Empty<FamilyDef>();

        // Hố không bật kết cấu chống trả về danh sách rỗng.
        public override IReadOnlyList<FamilyDef> ActiveFamilies(ITypeHost h)
            => h is ShoreHost s && s.Active ? s.Families : System.Array.Empty<FamilyDef>();

        /// <summary>
        /// Hosts of other sources read as null, and writes to them are silently dropped through the
        /// null-conditional calls.
        /// </summary>
        public override string? GetTypeId(ITypeHost h, string family) => (h as ShoreHost)?.GetTypeId(family);
        public override void SetTypeId(ITypeHost h, string family, string id) => (h as ShoreHost)?.SetTypeId(family, id);
        public override IReadOnlyList<string> FieldKeys(ITypeHost h) => h is ShoreHost s ? s.FieldKeys : System.Array.Empty<string>();
        public override object? GetField(ITypeHost h, string key) => (h as ShoreHost)?.GetField(key);
        public override void SetField(ITypeHost h, string key, object? v) => (h as ShoreHost)?.SetField(key, v);

        /// <summary>
        /// Level hosts use the word for a shoring level. Kingpost hosts and any foreign host get
        /// the pit word.
        /// </summary>
        public override string UseWord(ITypeHost h) => h is ShoreLevelHost ? "tầng chống" : "hố";
        /// <summary>
        /// Foreign hosts fall back to the base label.
        /// </summary>
        public override string Label(ITypeHost h) => h is ShoreHost s ? s.Label : base.Label(h);

        public override string? SelectorSrc => "terrain";
        /// <summary>
        /// All selector work goes to TerrainTypeSource, matching SelectorSrc "terrain", so shore
        /// and terrain selectors share one format.
        /// </summary>
        public override TypeSel? BuildSelector(JsonElement edit, JsonElement data)
            => TerrainTypeSource.Instance.BuildSelector(edit, data);
        public override TypeSel? RebuildSelector(TypeSel old)
            => TerrainTypeSource.Instance.RebuildSelector(old);
        public override TypeSel? Selector(IReadOnlyList<TypeSelItem> items)
            => TerrainTypeSource.Instance.Selector(items);

        /// <summary>
        /// The family browser commands come from ShoreFamilyCmds' shared instance.
        /// </summary>
        public override FamilyCmds? Browser => ShoreFamilyCmds.Instance;
    }
}
