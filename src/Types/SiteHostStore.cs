/*
 * Adapts the site layout service to the type-store contract as a single shared instance. Reads,
 * clones, commits and rebuilds go through SiteLayoutService. Calls to the open layout window and
 * to the selection properties are wrapped so that their failures are ignored. The brief used for
 * type comparison is built from the type list, not from the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;

namespace GalvoFen.Types
{
    public sealed class SiteHostStore : TypeHostStore
    {
        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        public static SiteHostStore Instance { get; } = new SiteHostStore();

        SiteHostStore() { }

        public override string Id => "site";
        public override string Name => "Bố trí mặt bằng";

        public override object Current
        {
            // Any exception from the service is turned into null, which matches the contract that
            // Current may be null.
            get { try { return Anim4D.SiteLayoutService.Instance.Doc; } catch (Exception) { return null; } }
        }

        public override object CloneForEdit()
        {
            // Open window content is flushed before the clone, so the copy reflects it; a failing
            // flush is ignored and the clone still happens.
            try { SiteLayoutWIN.FlushOpen(); } catch (Exception) { }
            return SiteLayoutService.Instance.Doc.Clone();
        }

        public override bool Commit(object doc, out string err)
        {
            // A document of another type sets err to null and returns false without touching the
            // service.
            if (doc is not SiteLayoutDoc d) return (err = null, false).Item2;
            if (!SiteLayoutService.Instance.Commit(d, out err)) return false;
            // Ghi xong thì đồng bộ bảng đang mở.
            try { SiteLayoutWIN.SyncOpen(); } catch (Exception) { }
            // These refreshes run only after a successful commit, and their failures do not turn
            // the result into false.
            try { Anim4D.SiteProps.RefreshSelection(); } catch (Exception) { }
            return true;
        }

        public override string CommitFailText => "Không ghi được mặt bằng thi công.";

        public override void Kick() { try { SiteLayoutService.Instance.Kick(); } catch (Exception) { } }

        // Mã loại + TypeMark của các loại thuộc kho này.
        public override string ViewBrief(object doc, IReadOnlyList<TypeDef> types)
            => string.Join("|", types.Where(t =>
                    TypeSources.OfFamily(t.Family)?.Store == (TypeHostStore)this && !string.IsNullOrWhiteSpace(t.TypeMark))
                .OrderBy(t => t.Id, StringComparer.Ordinal)
                .Select(t => t.Id + "=" + t.TypeMark));

        /// <summary>
        /// The doc argument is not used by ViewBrief here, so null is passed.
        /// </summary>
        public override string CurrentBrief(IReadOnlyList<TypeDef> types) => ViewBrief(null, types);

        // Luôn dựng lại sau mỗi lần sửa kiểu.
        public override bool KickOnTypeEdit(string before, string after) => true;

        // Văn bản vừa mở: hoãn qua Dispatcher nếu có.
        public override void NotifyLoaded(Action raise)
        {
            // Without an application dispatcher the callback runs at once on the calling thread;
            // otherwise it is queued and runs later.
            var d = Application.Current?.Dispatcher;
            if (d == null) { raise(); return; }
            d.BeginInvoke(raise);
        }
    }
}
