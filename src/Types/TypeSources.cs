/*
 * Keeps the process-wide registry of type sources: four built-in sources plus sources added by
 * Register or by project providers, all sorted by Order. Every change runs under one lock and
 * rebuilds the derived tables (family lookup, use-word ranks, distinct stores) in one pass.
 * FamiliesChanged is then raised outside the lock. Lookups build the tables lazily on first use.
 * OpenProject drops project-scoped sources bound to another project and runs the providers for the
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GalvoFen.Anim4D;

namespace GalvoFen.Types
{
    public static class TypeSources
    {
        /// <summary>
        /// Guards _extra, _providers, _versions, the provided project and every rebuild.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// Stays null until the first build; Ensure reads it without locking once it is set.
        /// </summary>
        private static IReadOnlyList<TypeSource> _all;
        /// <summary>
        /// Set only while BuildLocked runs. Because the lock is reentrant, a source that calls back
        /// into the registry from Families, UseWords or Store during the first build reaches
        /// BuildLocked again and hits the exception. On later rebuilds _all is already set, so such
        /// a call sees the previous list.
        /// </summary>
        private static bool _building;
        private static object _provided;
        /// <summary>
        /// This flag separates "no project opened yet" from an opened project that is null.
        /// </summary>
        private static bool _providedSet;

        private static IReadOnlyList<FamilyDef> _families = Array.Empty<FamilyDef>();
        /// <summary>
        /// Built as a new dictionary on each rebuild and then swapped in, never changed in place.
        /// </summary>
        private static Dictionary<string, (FamilyDef F, TypeSource S)> _byFamily =
            new(StringComparer.Ordinal);
        private static Dictionary<string, int> _wordRank = new(StringComparer.Ordinal);
        private static IReadOnlyList<TypeHostStore> _stores = Array.Empty<TypeHostStore>();

        private static readonly List<(TypeSource S, TypeSourceScope Scope, object Project)> _extra = new();
        private static readonly List<Func<IEnumerable<TypeSource>>> _providers = new();

        /// <summary>
        /// Counters bumped by Refresh; rebuilds do not reset them.
        /// </summary>
        private static readonly Dictionary<string, int> _versions = new(StringComparer.Ordinal);

        public static event Action FamiliesChanged;

        #region Phần mở rộng

        /// <summary>
        /// Each call makes a new enumeration, which both BuildLocked and IsBuiltIn use.
        /// </summary>
        private static IEnumerable<TypeSource> BuiltIn()
        {
            yield return TerrainTypeSource.Instance;
            yield return ShoreTypeSource.Instance;
            yield return SiteTypeSource.Instance;
            yield return LibTypeSource.Instance;
        }

        private static IReadOnlyList<TypeSource> Ensure()
        {
            var cur = _all;
            if (cur != null) return cur;
            lock (Gate) return EnsureLocked();
        }

        private static IReadOnlyList<TypeSource> EnsureLocked()
            => _all ?? BuildLocked();

        private static IReadOnlyList<TypeSource> BuildLocked()
        {
            if (_building) throw new InvalidOperationException(
                "Bảng nguồn loại đang dựng: Family không được gọi bảng đăng ký lúc khởi tạo.");
            // The finally block clears the flag even if a source throws. On the first build _all
            // then stays null, so the next lookup tries again.
            _building = true;
            try
            {
                // OrderBy is stable, so sources with equal Order keep built-in first, then
                // registration order.
                var all = BuiltIn().Concat(_extra.Select(x => x.S)).OrderBy(s => s.Order).ToList();
                var fams = new List<FamilyDef>();
                var byFam = new Dictionary<string, (FamilyDef, TypeSource)>(StringComparer.Ordinal);
                var words = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var s in all)
                {
                    // Sources earlier in Order claim a family id first. Later duplicates and
                    // families with a null or empty id are left out of both the list and the
                    // lookup.
                    foreach (var f in s.Families)
                        if (f is { Id: { Length: > 0 } fid } && !byFam.ContainsKey(fid))
                        { byFam[fid] = (f, s); fams.Add(f); }
                    // A word's rank is its first-seen position. For example, "đối tượng" from an
                    // early source gets 0, and the same word from later sources keeps 0.
                    foreach (var w in s.UseWords)
                        if (w is { Length: > 0 } && !words.ContainsKey(w))
                            words[w] = words.Count;
                }
                _families = fams; _byFamily = byFam; _wordRank = words;
                // Shared stores appear once; a source with a null Store adds nothing.
                _stores = all.Select(s => s.Store).Where(x => x != null).Distinct().ToList();
                return _all = all;
            }
            finally { _building = false; }
        }

        private static void RaiseFamilies()
        {
            var h = FamiliesChanged;
            if (h == null) return;
            // Each handler is called separately, so one handler that throws does not stop the
            // others.
            foreach (Action d in h.GetInvocationList())
                try { d(); }
                catch (Exception)
                { }
        }

        private static object CurrentProject()
        {
            // Any failure while reading the current scene database gives null, so the project
            // scope binds to null.
            try { return AnimSceneStore.TryGetDb(); }
            catch { return null; }
        }

        private static bool IsBuiltIn(string id)
            => BuiltIn().Any(s => s.Id == id);

        // Gọi khi đã giữ Gate.
        private static bool AddLocked(TypeSource source, TypeSourceScope scope, object project)
        {
            if (source == null || string.IsNullOrEmpty(source.Id)) return false;
            // This builds the table if needed, then rejects an id or an instance already present,
            // including built-in ones.
            if (EnsureLocked().Any(s => s.Id == source.Id || ReferenceEquals(s, source))) return false;
            // Only project-scoped entries remember their project; OpenProject uses it to remove
            // them.
            _extra.Add((source, scope, scope == TypeSourceScope.Project ? project : null));
            return true;
        }

        public static bool Register(TypeSource source, TypeSourceScope scope = TypeSourceScope.App)
        {
            bool changed;
            lock (Gate)
            {
                changed = AddLocked(source, scope, scope == TypeSourceScope.Project ? CurrentProject() : null);
                if (changed) BuildLocked();
            }
            // Handlers run after Gate is released.
            if (changed) RaiseFamilies();
            return changed;
        }

        public static bool Unregister(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            bool changed;
            lock (Gate)
            {
                EnsureLocked();
                // Only registered entries can be removed; a built-in id gives false.
                changed = _extra.RemoveAll(x => x.S.Id == id) > 0;
                if (changed) BuildLocked();
            }
            if (changed) RaiseFamilies();
            return changed;
        }

        public static bool Refresh(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            bool changed;
            lock (Gate)
            {
                // Any known id counts, built-ins included. The version goes 0→1 on the first call
                // and 1→2 on the next, and the rebuild reads Families and UseWords again.
                changed = EnsureLocked().Any(s => s.Id == id);
                if (changed) { _versions[id] = (_versions.TryGetValue(id, out var v) ? v : 0) + 1; BuildLocked(); }
            }
            if (changed) RaiseFamilies();
            return changed;
        }

        public static int VersionOf(TypeSource s)
        {
            if (s == null) return 0;
            lock (Gate) return _versions.TryGetValue(s.Id, out var v) ? v : 0;
        }

        public static bool IsRegistered(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Built-in sources are not counted, only entries added by registration or providers.
            lock (Gate) return _extra.Any(x => x.S.Id == id);
        }

        public static TypeSourceScope? ScopeOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (Gate)
            {
                foreach (var x in _extra) if (x.S.Id == id) return x.Scope;
                // Registered entries are checked first, then built-ins map to App, and an unknown
                // id gives null.
                return IsBuiltIn(id) ? TypeSourceScope.App : null;
            }
        }

        public static void AddProjectProvider(Func<IEnumerable<TypeSource>> provider)
        {
            if (provider == null) return;
            bool changed = false;
            lock (Gate)
            {
                _providers.Add(provider);
                // Once a project has been opened, a new provider is applied to that project at
                // once.
                if (_providedSet && Provide(provider, _provided)) changed = true;
                if (changed) BuildLocked();
            }
            if (changed) RaiseFamilies();
        }

        public static void RemoveProjectProvider(Func<IEnumerable<TypeSource>> provider)
        {
            // Sources this provider already added stay until the project changes.
            lock (Gate) _providers.Remove(provider);
        }

        private static bool Provide(Func<IEnumerable<TypeSource>> provider, object project)
        {
            bool changed = false;
            try
            {
                // A provider that throws is ignored, but the sources it yielded before the
                // exception stay registered.
                foreach (var x in provider() ?? Enumerable.Empty<TypeSource>())
                    if (x != null && AddLocked(x, TypeSourceScope.Project, project)) changed = true;
            }
            catch (Exception)
            { }
            return changed;
        }

        public static bool OpenProject(object project)
        {
            bool changed = false;
            lock (Gate)
            {
                EnsureLocked();
                // App-scoped entries stay. For example, after opening A and then B, sources bound
                // to A are removed.
                if (_extra.RemoveAll(x => x.Scope == TypeSourceScope.Project && !ReferenceEquals(x.Project, project)) > 0)
                {
                    changed = true;
                    BuildLocked();
                }
                // Reopening the same project skips the providers, so their sources are not added
                // twice.
                if (!_providedSet || !ReferenceEquals(_provided, project))
                {
                    _provided = project; _providedSet = true;
                    // The provider list is copied before providers run.
                    foreach (var p in _providers.ToList())
                        if (Provide(p, project)) changed = true;
                }
                if (changed) BuildLocked();
            }
            if (changed) RaiseFamilies();
            return changed;
        }
        #endregion

        #region Phần tra
        public static IReadOnlyList<TypeSource> All => Ensure();
        public static TypeSource Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var x in Ensure()) if (x.Id == id) return x;
            return null;
        }

        public static TypeSource Of(ITypeHost h)
        {
            if (h == null) return null;
            // The first source in Order whose Owns accepts the host wins.
            foreach (var x in Ensure()) if (x.Owns(h)) return x;
            return null;
        }
        #endregion

        #region Family
        /// <summary>
        /// Ensure runs first so that the field holds the built table.
        /// </summary>
        public static IReadOnlyList<FamilyDef> Families { get { Ensure(); return _families; } }

        public static FamilyDef Family(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Ensure();
            return _byFamily.TryGetValue(id, out var x) ? x.F : null;
        }

        public static TypeSource OfFamily(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Ensure();
            return _byFamily.TryGetValue(id, out var x) ? x.S : null;
        }

        public static IReadOnlyList<TypeHostStore> Stores { get { Ensure(); return _stores; } }

        public static TypeSource BySelector(string src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            foreach (var x in Ensure()) if (x.SelectorSrc == src) return x;
            return null;
        }

        public static TypeHostStore StoreOf(string family) => OfFamily(family)?.Store;

        public static IEnumerable<TypeSource> In(TypeHostStore store)
            => Ensure().Where(s => ReferenceEquals(s.Store, store));

        /// <summary>
        /// A null doc gives no hosts; otherwise the hosts of every source using this store are
        /// joined in Order.
        /// </summary>
        public static IEnumerable<ITypeHost> HostsIn(TypeHostStore store, object doc)
            => doc == null
                ? Enumerable.Empty<ITypeHost>()
                : In(store).SelectMany(s => s.Hosts(doc));

        public static ITypeHost FindIn(TypeHostStore store, object doc, string id)
        {
            if (doc == null || string.IsNullOrEmpty(id)) return null;
            foreach (var s in In(store))
            {
                var h = s.Find(doc, id);
                if (h != null) return h;
            }
            return null;
        }

        internal static int WordRank(string word)
        {
            Ensure();
            // An unknown word gets int.MaxValue, so it sorts after every known word.
            return _wordRank.TryGetValue(word, out var r) ? r : int.MaxValue;
        }
        #endregion
    }
}
