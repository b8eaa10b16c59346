using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Evnovik
{
    /// <summary>
    /// Tập cấu kiện BIM CÓ THỨ TỰ, giữ trong bộ nhớ. Mọi thay đổi được ghi xuống dự án
    /// qua <see cref="ElementService.Commit"/>.
    /// </summary>
    public sealed class ElementDoc
    {
        private readonly List<string> _order;
        private readonly Dictionary<string, BimElement> _map;

        public ElementDoc()
        {
            _order = new List<string>();
            _map = new Dictionary<string, BimElement>(StringComparer.Ordinal);
        }

        private ElementDoc(ElementDoc o)
        {
            _order = new List<string>(o._order);
            // The copy is shallow: both documents share the same element instances, which is what
            // lets Write spot untouched elements by reference.
            _map = new Dictionary<string, BimElement>(o._map, StringComparer.Ordinal);
        }

        public ElementDoc Clone() => new ElementDoc(this);

        public int Count => _order.Count;
        public IEnumerable<BimElement> All => _order.Select(id => _map[id]);

        public BimElement Get(string id)
            => id != null && _map.TryGetValue(id, out var v) ? v : null;

        /// <summary>Ghim trực tiếp (dùng nội bộ / nạp từ CSDL / đường ống undo), không ghi ngược.</summary>
        public void Set(BimElement e)
        {
            // A new id is appended to the order; an existing id keeps its position and only its
            // element is replaced.
            if (!_map.ContainsKey(e.Id)) _order.Add(e.Id);
            _map[e.Id] = e;
        }

        public bool Remove(string id)
        {
            if (!_map.Remove(id)) return false;
            // Removing from the order list is a linear scan over all ids.
            _order.Remove(id);
            return true;
        }
    }

    public sealed class ElementService
    {
        public static ElementService Instance { get; } = new ElementService();
        private ElementService() { }

        /// <summary>Có thay đổi (sau Commit / Restore / Rebuild). null = dựng lại tất cả.</summary>
        public event Action<IReadOnlyCollection<string>> ViewChanged;

        /// <summary>Đã ghi xuống dự án (Commit / CommitQuiet / Restore).</summary>
        public event Action Changed;

        public int KickCount => _seq;

        private ElementDoc _doc = new ElementDoc();
        private static EstimateDbContext Db()
        {
            try { return Anim4D.AnimSceneStore.TryGetDb(); } catch { return null; }
        }

        /// <summary>Bảng repo trên CHÍNH CSDL dự án.</summary>
        public const string Table = "b3d_Elements";

        private EstimateDbContext _db;
        private bool _loaded;

        /// <summary>
        /// Tập cấu kiện của dự án đang mở; nạp lại khi CSDL dự án đổi.
        /// </summary>
        public ElementDoc Doc
        {
            get
            {
                var db = Db();
                // Reloads when the project database instance differs from the one last loaded, or
                // on first access; a null database yields an empty document and is remembered as
                // loaded.
                if (!ReferenceEquals(db, _db) || !_loaded) Load(db);
                return _doc;
            }
        }

        private void Load(EstimateDbContext db)
        {
            _db = db;
            _loaded = true;
            _doc = new ElementDoc();
            if (db == null) return;
            try
            {
                if (EvnovikDb.HasTable(db, Table))
                {
                    // Ordering by rowid keeps load order equal to insertion order; upserts of
                    // existing ids keep their rowid, so edited elements keep their position.
                    foreach (var json in EvnovikDb.Query(db, $"SELECT Json FROM {Table} ORDER BY rowid",
                                                     r => r.IsDBNull(0) ? "" : r.GetString(0)))
                    {
                        var e = BimElement.Parse(json);
                        // Rows whose JSON fails to parse are skipped; an empty Json column yields
                        // the same outcome only if Parse returns null for it.
                        if (e != null) _doc.Set(e);
                    }
                }
            }
            catch (Exception) { }
            if (_doc.Count > 0)
                Types.TypeService.Instance.AfterLoad(ElementHostStore.Instance, _doc);
        }

        private static void EnsureTable(EstimateDbContext db)
        {
            db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_Elements (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Tpl        TEXT NOT NULL DEFAULT '',
                    Family     TEXT NOT NULL DEFAULT '',
                    Type       TEXT NOT NULL DEFAULT '',
                    Base       TEXT NOT NULL DEFAULT '',
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
        }

        // Ghi theo khác biệt (diff): dòng mới/đổi thì ghi, dòng mất thì xoá, còn lại thôi.
        // KHÔNG xoá rồi chèn lại từng dòng. Nhiều dòng thì gói trong một giao dịch.
        // `dirty` mặc định là true: có thay đổi thì đánh dấu dự án bẩn.
        private static int Write(EstimateDbContext db, ElementDoc before, ElementDoc after, bool dirty = true)
        {
            // A transaction is opened only when none is already active and the two snapshots hold
            // more than 40 elements together; an enclosing transaction is left to its owner, and
            // small writes run without one.
            using var tx = db.Database.CurrentTransaction is null && after.Count + before.Count > 40
                           ? db.Database.BeginTransaction() : null;
            int n = WriteRows(db, before, after, dirty);
            tx?.Commit();
            return n;
        }

        private static int WriteRows(EstimateDbContext db, ElementDoc before, ElementDoc after, bool dirty = true)
        {
            int changed = 0;
            bool made = false;
            // The table is created lazily on the first row that needs writing, so a diff with no
            // differences never touches the schema.
            void Ensure()
            {
                if (!made) { EnsureTable(db); made = true; }
            }
            string now = EvnovikDb.Now();
            // Change is detected by reference, not by content: an element counts as new or edited
            // only if the object in after is a different instance from the one in before. An edit
            // that mutates a shared instance in place is therefore never written.
            foreach (var e in after.All)
                if (!ReferenceEquals(before.Get(e.Id), e))
                {
                    Ensure();
                    db.Database.ExecuteSqlRaw(
                        $"INSERT INTO {Table} (Id, Tpl, Family, Type, Base, Json, UpdatedAt) " +
                        "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}) " +
                        "ON CONFLICT(Id) DO UPDATE SET Tpl = excluded.Tpl, Family = excluded.Family, " +
                        "Type = excluded.Type, Base = excluded.Base, Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
                        e.Id, e.Tpl, e.Fam, e.Type, e.Base, e.ToJson(), now);
                    changed++;
                }
            // Deletions run after upserts; an id present in before but absent from after is
            // removed from the table.
            foreach (var e in before.All)
                if (after.Get(e.Id) == null)
                {
                    Ensure();
                    db.Database.ExecuteSqlRaw($"DELETE FROM {Table} WHERE Id = {{0}}", e.Id);
                    changed++;
                }
            // Non-short-circuit & is used, but both sides are plain bools, so the result matches
            // &&. With dirty false (CommitQuiet) rows are still written, but the project is not
            // marked changed.
            if (changed > 0 & dirty) EvnovikDb.MarkDirty();          // có thay đổi thì dự án bẩn
            return changed;
        }

        /// <summary>
        /// Xác nhận một bước đã biên tập = ghi xuống dự án: ghi trước, rồi báo dựng lại toàn bộ.
        /// </summary>
        public bool Commit(ElementDoc doc, out string err)
        {
            err = null;
            // Reading Doc first may reload from a newly opened database, so before and _db refer
            // to the same project.
            var before = Doc;
            var db = _db;
            if (db == null) { err = "Chưa mở dự án."; return false; }
            try
            {
                Types.TypeService.Instance.BeforeCommit(ElementHostStore.Instance, doc);
                // The write happens before _doc is swapped, so a failed write leaves the in-memory
                // model on the previous snapshot.
                Write(db, before, doc);
                _doc = doc;
                Types.TypeService.Instance.AfterCommit();
            }
            catch (Exception ex)
            { err = "Không ghi được cấu kiện vào dự án: " + ex.Message; return false; }
            Kick();
            try { Changed?.Invoke(); } catch (Exception) { }
            return true;
        }

        /// <summary>Ghi xuống dự án mà không báo dựng lại và không đánh dấu dự án bẩn.</summary>
        public bool CommitQuiet(ElementDoc doc, out string err)
        {
            err = null;
            var before = Doc;
            if (_db == null) { err = "Chưa mở dự án."; return false; }
            try { Write(_db, before, doc, false); _doc = doc; }
            catch (Exception ex)
            { err = "Không ghi được cấu kiện vào dự án: " + ex.Message; return false; }
            try { Changed?.Invoke(); } catch (Exception) { }
            return true;
        }

        /// <summary>Ghim lại một ảnh chụp mô hình (undo/redo).</summary>
        internal void Restore(ElementDoc doc)
        {
            var before = Doc;
            // With no open project the snapshot is dropped silently; undo/redo gets no error.
            if (_db == null) return;
            // Unlike CommitQuiet, restoring marks the project changed and asks views for a full
            // rebuild.
            Write(_db, before, doc);
            _doc = doc;
            Kick();
            try { Changed?.Invoke(); } catch (Exception) { }
        }

        private int _seq;

        /// <summary>Ping trắng = rebuild tất cả.</summary>
        public void Kick()
        {
            // Every notification, full or selective, advances the counter exposed as KickCount, so
            // observers can detect any change by comparing values.
            _seq++;
            try { ViewChanged?.Invoke(null); } catch (Exception) { }
        }

        /// <summary>
        /// Rebuild chọn lọc: chỉ những dòng có id nằm trong <paramref name="ids"/>.
        /// Chỉ GỌI KHI BIẾT CHẮC các dòng còn lại không đổi.
        /// </summary>
        public void Rebuild(IReadOnlyCollection<string> ids)
        {
            _seq++;
            try { ViewChanged?.Invoke(ids); } catch (Exception) { }
        }
    }

    public sealed class ElementHost : Types.ITypeHost
    {
        public ElementDoc Doc { get; }
        public string Id { get; }

        public ElementHost(ElementDoc doc, string id) { Doc = doc; Id = id; }

        public BimElement El => Doc.Get(Id);
        public string Name => Id;

        public static IEnumerable<ElementHost> Of(ElementDoc doc)
            => doc == null ? System.Linq.Enumerable.Empty<ElementHost>()
               : doc.All.Select(e => new ElementHost(doc, e.Id)).ToList();
    }

    public sealed class ElementHostStore : Types.TypeHostStore
    {
        public static ElementHostStore Instance { get; } = new ElementHostStore();
        private ElementHostStore() { }

        public override string Id => "element";
        public override string Name => "Cấu kiện công trình";
        public override object Current => ElementService.Instance.Doc;
        public override object CloneForEdit() => ElementService.Instance.Doc.Clone();

        public override bool Commit(object doc, out string err)
        {
            if (doc is not ElementDoc d)
            { err = CommitFailText; return false; }
            return ElementService.Instance.Commit(d, out err);
        }

        public override string CommitFailText => "Không ghi được cấu kiện vào dự án.";
        public override void Kick() => ElementService.Instance.Kick();

        public override void Rebuild(IReadOnlyCollection<string> ids)
            => ElementService.Instance.Rebuild(ids);
    }
}
