/*
 * Keeps the route list, its band and gate tables and the electrical boxes spread along power
 * routes in step with the document `_doc`. Routes, Bands, Gates and Items are row collections
 * mirrored from `_doc.Routes` and `_doc.Items`, and `_selectedRoute` is the shared selection that
 * most methods act on. Most mutating methods follow one order: validate input and selection,
 * change the document inside an `Edit` bracketed by `BreakUndoGroup` calls, then refresh rows with
 * `RaiseAll`, rebuild tables and call `RaiseRoute`. Box names follow a "TĐ-NN" sequence that is
 * kept unique across the document's items. The summary and quantity properties assemble Vietnamese
 * display text using `F1` and `F2`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Types;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    public sealed partial class SiteLayoutVM : BaseViewModel
    {
        #region Tuyến

        /// <summary>Tóm tắt nhanh dưới tiêu đề vùng tuyến: tổng chiều dài, vài tuyến vật lý.</summary>
        public string RoutesSummary
        {
            get
            {
                // With no routes, a hint prompting the user to pick a kind and draw is returned
                // instead of an empty summary.
                if (Routes.Count == 0)
                    return "Chưa có tuyến nào. Chọn kiểu (hàng rào, ống cấp nước, "
                        + "ống thoát nước, mương, tuyến điện) rồi bấm Vẽ tuyến mới.";
                // The three groups come from three independent flag filters rather than one
                // partition, so each count is computed separately from the full Routes list.
                var fs = Routes.Where(r => !r.IsUtil).ToList();
                var us = Routes.Where(r => r.IsBuried).ToList();
                var pw = Routes.Where(r => r.IsPower).ToList();
                var parts = new List<string>();
                // A part is added only when its group is non-empty; the parts are joined with "; "
                // and end with a period, so two fence routes plus one cable route give "2 tuyến
                // rào ...; 1 tuyến điện ....".
                if (fs.Count > 0) parts.Add($"{fs.Count} tuyến rào dài {F1(fs.Sum(r => r.Qty.Fence))} m (trừ cổng, khoảng hở)");
                if (us.Count > 0) parts.Add($"{us.Count} tuyến ống, mương dài {F1(us.Sum(r => r.Qty.Len))} m, "
                    + $"{us.Sum(r => r.Qty.Posts)} hộp van, hố ga, hố thu");
                // The box total calls BoxCount per power route, so it scans every document item
                // once for each power route.
                if (pw.Count > 0) parts.Add($"{pw.Count} tuyến điện dài {F1(pw.Sum(r => r.Qty.Len))} m, "
                    + $"{pw.Sum(r => r.Qty.Posts)} cột, {pw.Sum(r => BoxCount(r.Id))} tủ điện "
                    + "rải theo tuyến");
                return string.Join("; ", parts) + ".";
            }
        }

        /// <summary>Đổ lại dòng tuyến từ tài liệu mới, giữ lựa chọn theo Id (nếu còn).</summary>
        private void LoadRouteRows(string keep)
        {
            // Rows are rebuilt from the document, and a missing Routes list is treated as empty.
            Routes.Clear();
            foreach (var r in _doc.Routes ?? new List<SiteRoute>())
                Routes.Add(new SiteRouteRow(this, r));
            // The backing field is cleared first so the assignment below starts from no selection
            // and no row from the replaced list stays selected.
            _selectedRoute = null;
            SelectedRoute = Routes.FirstOrDefault(r => r.Id == keep);
            // When no new row matches keep, gates are rebuilt and route notifications raised here
            // so the gate table does not keep rows of the old document.
            if (_selectedRoute == null) { RebuildGates(); RaiseRoute(); }
        }

        /// <summary>Bảng đoạn của tuyến: khớp 1-1 với số dải hiệu lực.</summary>
        private void RefreshBands()
        {
            var row = _selectedRoute;
            // Only vertical route kinds get band rows; n is the effective band count from
            // BandsEff, and 0 when nothing is selected.
            var n = row?.R.Kind.Vertical == true ? row.R.BandsEff().Count : 0;
            // When the count matches and the first row already belongs to the selected route, the
            // existing rows are re-raised and kept. Otherwise, one row per index is created, so
            // switching between two 3-band routes still rebuilds because the Route check fails.
            if (n == Bands.Count && (n == 0 || Bands[0].Route == row)) { foreach (var b in Bands) b.Raise(); }
            else
            {
                Bands.Clear();
                for (var i = 0; i < n; i++) Bands.Add(new SiteBandRow(this, row, i));
            }
            OnPropertyChanged(nameof(RouteIsVertical));
            OnPropertyChanged(nameof(CanAddBand));
        }

        /// <summary>
        /// The effective bands are copied into Bands only when Bands is null, so later inserts and
        /// removals act on a real list.
        /// </summary>
        internal static void EnsureBands(SiteRoute r) { r.Bands ??= r.BandsEff(); }

        /// <summary>Thêm một đoạn (tối đa 5) với màu sơn chưa dùng trên tuyến.</summary>
        public bool AddBand()
        {
            var row = _selectedRoute;
            if (row == null || !row.R.Kind.Vertical) return false;
            var bands = row.R.BandsEff();
            if (bands.Count >= 5) return false;
            // The colour is the first palette entry whose Hex no existing band uses (compared
            // case-insensitively), or the first palette entry when every colour is taken.
            var taken = new HashSet<string>(bands.Select(b => b.Color), StringComparer.OrdinalIgnoreCase);
            var pick = SiteRouteTypes.PaintColors.FirstOrDefault(x => !taken.Contains(x.Hex))
                ?? SiteRouteTypes.PaintColors[0];
            // The Edit is bracketed by BreakUndoGroup calls, as in the other edits here, so that
            // this change is not grouped with neighbouring ones.
            BreakUndoGroup();
            Edit("band-add", () =>
            {
                EnsureBands(row.R);
                var n = row.R.Bands.Count; // mảng gồm đủ đoạn cuối
                // The new band goes just before the last element, so the last band stays last:
                // with 3 bands it is inserted at index 2, and with an empty list Math.Max gives
                // index 0.
                row.R.Bands.Insert(Math.Max(0, n - 1), new SiteRouteBand { H = 0.5, Color = pick.Hex });
                row.R.Normalize();
            });
            BreakUndoGroup();
            row.RaiseAll();
            RaiseRoute();
            return true;
        }

        public bool RemoveBand(SiteBandRow b)
        {
            var row = _selectedRoute;
            // Rejects a null row, a row belonging to another route, or removal of the only
            // remaining row, so the table never drops to zero rows this way.
            if (b == null || row == null || !ReferenceEquals(b.Route, row) || Bands.Count <= 1) return false;
            BreakUndoGroup();
            Edit("band-remove", () =>
            {
                EnsureBands(row.R);
                // The index guard skips removal when the row's index no longer exists in the band
                // list.
                if (b.Index < row.R.Bands.Count) row.R.Bands.RemoveAt(b.Index);
                row.R.Normalize();
            });
            BreakUndoGroup();
            row.RaiseAll();
            Bands.Clear(); // số đoạn khác hẳn: đúng là vẽ lại cả bảng
            RaiseRoute();
            return true;
        }

        /// <summary>Xoá mảng đoạn. Trả false khi chưa chọn tuyến hoặc tuyến chưa phân đoạn.</summary>
        public bool ResetBands()
        {
            var row = _selectedRoute;
            // Only a route holding an explicit band list can be reset; afterwards BandsEff derives
            // the bands again.
            if (row == null || row.R.Bands == null) return false;
            BreakUndoGroup();
            Edit("band-reset", () => row.R.Bands = null);
            BreakUndoGroup();
            row.RaiseAll();
            Bands.Clear();
            RaiseRoute();
            return true;
        }

        /// <summary>Đổ lại dòng cổng và lỗ – dành cho VM mới
        /// và cho lúc tuyến được chọn thay đổi.</summary>
        private void RebuildGates()
        {
            // Gates are cleared first, so with no selected route the table stays empty; a missing
            // Gates list is treated as empty.
            Gates.Clear();
            var row = _selectedRoute;
            if (row == null) return;
            foreach (var g in row.R.Gates ?? new List<SiteRouteGate>())
                Gates.Add(new SiteGateRow(this, row, g));
        }

        private string UniqueRouteName(string baseName)
        {
            // Names are compared case-insensitively with the current culture, and the suffix is
            // always appended: with "X 1" and "X 2" used, "X 3" is returned. The loop ends because
            // a finite set cannot hold every suffix.
            var used = new HashSet<string>((_doc.Routes ?? new List<SiteRoute>()).Select(r => r.Name),
                StringComparer.CurrentCultureIgnoreCase);
            for (var k = 1; ; k++)
            {
                var n = baseName + " " + k.ToString(CultureInfo.InvariantCulture);
                if (!used.Contains(n)) return n;
            }
        }

        /// <summary>Tạo tuyến mới từ các điểm bấm trong 3D và chọn nó. Trả null nếu thiếu điểm.</summary>
        public SiteRouteRow AddRoute(List<double[]> pts, bool closed)
        {
            // Fewer than two points cannot form a route, so null is returned.
            if (pts.Count < 2) return null;
            var t = SiteRouteTypes.Get(NewRouteKind());
            // Points are copied into fresh 3-element arrays, so the caller's arrays are not
            // shared, and the route is closed only when asked and at least three points exist.
            var r = new SiteRoute
            {
                Id = SiteRoute.NewId(),
                Type = t.Id,
                Name = UniqueRouteName(t.Name),
                Pts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList(),
                Closed = closed && pts.Count >= 3,
                H = t.H,
                S = t.S,
                Slope = "step",
            };
            // Normalize runs before ApplyNewRouteType, which therefore works on the normalised
            // route.
            r.Normalize();
            ApplyNewRouteType(r);
            SiteRouteRow row = null;
            // For power routes, Snap runs against the document routes plus this new route
            // (RoutesWith appends it because it is not in the document yet); other kinds report 0
            // shared heads.
            LastShared = t.IsPower ? SiteElecShare.Snap(r, RoutesWith(r)) : 0;
            // Boxes are computed before the Edit, so the edit body only inserts the route and the
            // boxes.
            var boxes = t.IsPower ? MakeBoxes(r) : new List<SiteItem>();
            LastBoxes = boxes.Count;
            BreakUndoGroup();
            // The route, its row and all its boxes are added inside one Edit, so a single undo
            // removes them together.
            Edit("route-add", () =>
            {
                (_doc.Routes ??= new List<SiteRoute>()).Add(r);
                row = new SiteRouteRow(this, r);
                Routes.Add(row);
                foreach (var box in boxes)
                {
                    _doc.Items.Add(box);
                    Items.Add(new SiteItemRow(this, box));
                }
            });
            BreakUndoGroup();
            // Selection is set after the Edit, once row has been assigned inside it.
            SelectedRoute = row;
            RaiseRoute();
            return row;
        }

        /// <summary>Kết quả cho thanh trạng thái.</summary>
        public Action<string> Status { get; set; }

        /// <summary>Số tủ điện của lần rải hoặc xoá tuyến gần nhất.</summary>
        public int LastBoxes { get; private set; }

        /// <summary>Số đầu cột dùng chung với tuyến điện khác ở lần vẽ tuyến gần nhất.</summary>
        public int LastShared { get; private set; }

        /// <summary>
        /// The cast lets `??` yield an empty array when the document has no route list.
        /// </summary>
        internal IReadOnlyList<SiteRoute> DocRoutes => ((IReadOnlyList<SiteRoute>)_doc.Routes) ?? Array.Empty<SiteRoute>();

        /// <summary>
        /// When r is not in the document, a separate list with r appended is returned and the
        /// document list is left unchanged.
        /// </summary>
        internal IReadOnlyList<SiteRoute> RoutesWith(SiteRoute r) =>
            DocRoutes.Contains(r) ? DocRoutes : DocRoutes.Append(r).ToList();

        /// <summary>
        /// A null id gives 0; otherwise every item whose Route equals id is counted.
        /// </summary>
        public int BoxCount(string id) => id == null ? 0 : _doc.Items.Count(i => i.Route == id);

        /// <summary>n tên TĐ-NN tiếp theo chưa dùng trong dự án.</summary>
        internal List<string> NextElecNames(int n)
        {
            // Names are "TĐ-" plus at least two digits (k = 1 gives "TĐ-01", k = 123 gives
            // "TĐ-123"). Each pick is added to used so no name repeats, and the k bound can leave
            // fewer than n names.
            var used = new HashSet<string>(_doc.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
            var res = new List<string>();
            for (int k = 1; res.Count < n && k < 100000; k++)
            {
                var s = "TĐ-" + k.ToString("00", CultureInfo.InvariantCulture);
                if (!used.Contains(s)) { res.Add(s); used.Add(s); }
            }
            return res;
        }

        /// <summary>Kiểu tủ điện: kiểu gán trên tuyến nếu thuộc họ elec, không thì kiểu hệ thống
        /// elec/hang; null nếu chưa có dự án hoặc không tìm thấy.</summary>
        private static TypeDef BoxTypeOf(SiteRoute r)
        {
            // Any exception during the lookup yields null, which makes MakeBoxes fall back to
            // parameters derived from the route.
            try
            {
                var svc = TypeService.Instance;
                if (!svc.HasProject) return null;
                var t = svc.Get(r.BoxType);
                // The route's own BoxType is kept only if it is in the "elec" family; otherwise
                // the system elec/hang type is tried, and the result is checked for the family
                // again.
                if (t == null || t.Family != "elec")
                    t = svc.Get(SiteFamilies.SysId("elec", "hang"));
                return t != null && t.Family == "elec" ? t : null;
            }
            catch (Exception) { return null; }
        }

        private List<SiteItem> MakeBoxes(SiteRoute r)
        {
            // Spots are computed against the document routes plus r; with no spots the empty list
            // returns before any type or name lookup.
            var spots = SiteElecSpread.Of(r, RoutesWith(r));
            var made = new List<SiteItem>();
            if (spots.Count == 0) return made;
            var t = BoxTypeOf(r);
            var p = new SiteParamDoc { Kind = "elec", Elec = SiteElecParam.ForRoute(r.H) };
            // When a box type is found, the route-based parameters are replaced by the "elec"
            // defaults with the type applied through TypeCore, and Top is then set to r.H.
            if (t != null)
            {
                p = SiteParamDoc.Default("elec");
                TypeCore.ApplyTo(new SiteParamHost(new SiteItem { Param = p }), SiteFamilies.ElecFamily, t);
                p.Elec.Top = r.H;
            }
            p.Normalize();
            var libId = SiteParamKit.LibIdOf(p);
            var names = NextElecNames(spots.Count);
            // Each box gets its own clone of p, and the loop stops at the shorter of spots and
            // names.
            for (var i = 0; i < spots.Count && i < names.Count; i++)
            {
                var s = spots[i];
                var item = new SiteItem
                {
                    Id = SiteLayoutStore.NewItemId(), Lib = libId, Name = names[i],
                    Pos = new[] { s.X, s.Y, s.Z }, Yaw = s.Yaw, Param = p.Clone(),
                    Route = r.Id, From = r.From, To = r.To, TypeId = t?.Id,
                };
                item.Normalize();
                made.Add(item);
            }
            return made;
        }

        /// <summary>Xoá tủ điện của tuyến rồi rải lại. Trả (số cũ, số mới); (-1, 0) khi không
        /// phải tuyến điện hoặc đang nạp.</summary>
        public (int Old, int New) RespreadBoxes(SiteRouteRow row = null)
        {
            row ??= _selectedRoute;
            // Returns (-1, 0) when there is no row, the kind is not power, or Loading is set.
            if (row == null || !row.R.Kind.IsPower || Loading) return (-1, 0);
            // New boxes are built and the old count is read before the edit removes anything.
            var boxes = MakeBoxesExcept(row.R);
            var old = BoxCount(row.Id);
            BreakUndoGroup();
            Edit("route-boxes", () =>
            {
                // Old box ids are collected first and then removed from both the document and the
                // row collection, before the new boxes are added in the same undo step.
                var oldIds = _doc.Items.Where(i => i.Route == row.Id).Select(i => i.Id).ToHashSet();
                _doc.Items.RemoveAll(i => oldIds.Contains(i.Id));
                foreach (var i in Items.Where(x => oldIds.Contains(x.Id)).ToList()) Items.Remove(i);
                foreach (var b in boxes)
                {
                    _doc.Items.Add(b);
                    Items.Add(new SiteItemRow(this, b));
                }
            });
            BreakUndoGroup();
            LastBoxes = boxes.Count;
            // The item selection is cleared if its row was among the removed boxes.
            if (_selectedItem != null && !Items.Contains(_selectedItem)) SelectedItem = null;
            row.RaiseAll();
            RaiseRoute();
            return (old, boxes.Count);
        }

        /// <summary>Bộ tủ rải mới: giữ tên các tủ cũ của tuyến, thêm tên TĐ-NN chưa dùng ở tuyến khác.</summary>
        private List<SiteItem> MakeBoxesExcept(SiteRoute r)
        {
            // The route's current box names, sorted ordinally, are reused first. Unused "TĐ-NN"
            // names not taken by other routes fill any shortfall. For example, own TĐ-03 and TĐ-07
            // with three new boxes and TĐ-01 used elsewhere gives TĐ-02, TĐ-03, TĐ-07, overwriting
            // the names MakeBoxes assigned.
            var own = _doc.Items.Where(i => i.Route == r.Id).Select(i => i.Name)
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
            var made = MakeBoxes(r);
            var taken = new HashSet<string>(_doc.Items.Where(i => i.Route != r.Id).Select(i => i.Name),
                StringComparer.CurrentCultureIgnoreCase);
            var free = new List<string>(own);
            for (var k = 1; free.Count < made.Count && k < 100000; k++)
            {
                var n = "TĐ-" + k.ToString("00", CultureInfo.InvariantCulture);
                if (!taken.Contains(n) && !free.Contains(n)) free.Add(n);
            }
            free = free.Take(made.Count).OrderBy(n => n, StringComparer.Ordinal).ToList(); // mã đã xuất không đổi
            for (var i = 0; i < made.Count && i < free.Count; i++) made[i].Name = free[i];
            return made;
        }

        /// <summary>Sửa tuyến = vẽ lại toàn bộ điểm.</summary>
        public SiteRouteRow RedrawRoute(string id, List<double[]> pts, bool closed)
        {
            var row = FindRoute(id);
            if (row == null || pts.Count < 2) return null;
            // LastShared is reset first so a non-power route reports 0; Snap runs inside the edit
            // against DocRoutes, which already contains this route.
            LastShared = 0;
            BreakUndoGroup();
            Edit("route-redraw", () =>
            {
                row.R.Pts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList();
                row.R.Closed = closed && pts.Count >= 3;
                row.R.Normalize();
                if (row.R.Kind.IsPower) LastShared = SiteElecShare.Snap(row.R, DocRoutes);
            });
            BreakUndoGroup();
            row.RaiseAll();
            SelectedRoute = row; // vẫn lựa chọn đó, nhưng bảng & vùng 3D cập nhật lại số mét
            RaiseRoute();
            return row;
        }

        /// <summary>Xoá tuyến + cổng (+ tủ điện đã rải theo tuyến): một thao tác Undo.</summary>
        public bool RemoveSelectedRoute()
        {
            var row = _selectedRoute;
            if (row == null) return false;
            // The position is remembered so that, after removal, the route now at that index, or
            // the last route, gets selected.
            var at = Routes.IndexOf(row);
            LastBoxes = BoxCount(row.Id);
            BreakUndoGroup();
            Edit("route-remove", () =>
            {
                // An emptied route list is set to null so the document does not keep an empty
                // Routes list.
                _doc.Routes?.RemoveAll(r => r.Id == row.Id);
                if (_doc.Routes?.Count == 0) _doc.Routes = null;
                Routes.Remove(row);
                // Tủ điện rải theo tuyến bị xoá cùng tuyến.
                var old = _doc.Items.Where(i => i.Route == row.Id).Select(i => i.Id).ToHashSet();
                if (old.Count > 0)
                {
                    _doc.Items.RemoveAll(i => old.Contains(i.Id));
                    foreach (var i in Items.Where(x => old.Contains(x.Id)).ToList()) Items.Remove(i);
                }
            });
            BreakUndoGroup();
            if (_selectedItem != null && !Items.Contains(_selectedItem)) SelectedItem = null;
            // Example: removing index 2 of 3 routes leaves 2, and Clamp(2, 0, 1) selects index 1,
            // the new last row.
            SelectedRoute = Routes.Count == 0 ? null : Routes[Math.Clamp(at, 0, Routes.Count - 1)];
            RaiseRoute();
            return true;
        }

        /// <summary>Thêm cổng hoặc khoảng hở trên tuyến: một thao tác Undo.</summary>
        public SiteGateRow AddGate(string id, double at, double w, string kind)
        {
            var row = FindRoute(id);
            if (row == null) return null;
            // Any kind other than "gap" becomes "gate", and the gate is normalised before it
            // enters the edit.
            var g = new SiteRouteGate { At = at, W = w, Kind = kind == "gap" ? "gap" : "gate" };
            g.Normalize();
            BreakUndoGroup();
            Edit("gate-add", () => (row.R.Gates ??= new List<SiteRouteGate>()).Add(g));
            BreakUndoGroup();
            row.RaiseAll();
            // Thêm từ vùng 3D vào tuyến khác tuyến đang chọn = chọn luôn tuyến đó.
            if (!ReferenceEquals(_selectedRoute, row)) SelectedRoute = row; else RebuildGates();
            RaiseRoute();
            // The returned row is found by reference to the new gate object, and is null if the
            // rebuilt table does not contain it.
            return Gates.FirstOrDefault(x => ReferenceEquals(x.G, g));
        }

        public bool RemoveGate(SiteGateRow gr)
        {
            // After removal, an empty gate list is set to null; the gate table is rebuilt for the
            // selected route.
            if (gr == null) return false;
            BreakUndoGroup();
            Edit("gate-remove", () =>
            {
                gr.Route.R.Gates?.Remove(gr.G);
                if (gr.Route.R.Gates?.Count == 0) gr.Route.R.Gates = null;
            });
            BreakUndoGroup();
            gr.Route.RaiseAll();
            RebuildGates();
            RaiseRoute();
            return true;
        }

        /// <summary>Khối lượng của tuyến đang chọn, hiển thị ngay trong nhóm Tuyến.</summary>
        public string RouteQtyText
        {
            get
            {
                // Three layouts follow: power routes, then utility routes, then fences; power is
                // checked first, so a power route never reaches the utility text.
                var row = _selectedRoute;
                if (row == null) return "Chọn 1 tuyến trong danh sách hoặc bấm vào hàng rào trong vùng 3D.";
                var q = row.Qty;
                var t = row.R.Kind;
                var noun = t.PostWord;
                if (t.IsPower)
                {
                    var boxes = BoxCount(row.Id);
                    return string.Join("\n",
                        $"Cáp {row.R.CableEff}: dài tuyến {F1(q.Len)} m, cáp {F1(q.Cable)} m (cộng 5% võng, đấu nối), "
                            + $"treo cao {F2(row.R.H)} m",
                        $"{t.PostName}: {q.Posts} {noun} (2 đầu, {q.Corners} góc, giữa cách không quá {F1(row.R.S)} m)"
                            + (q.Shared > 0 ? $", {q.Shared} đầu dùng chung cột tuyến điện khác" : ""),
                        $"Tủ điện rải theo tuyến: {boxes} tủ" + (boxes > 0
                            ? " (" + string.Join(", ", _doc.Items.Where(i => i.Route == row.Id).Select(i => i.Name)
                                .OrderBy(n => n, StringComparer.Ordinal).Take(8)) + (boxes > 8 ? "..." : "") + ")" : ""));
                }
                if (t.IsUtil)
                {
                    var un = new List<string> {
                        $"{t.UtilName(row.R.DnEff, null)}: dài {F1(q.Len)} m, {t.HLabel.Replace(" (m)", "").ToLower(Vn)} {F2(row.R.H)} m",
                        $"{t.PostName}: {q.Posts} {noun} (2 đầu, {q.Corners} góc, giữa cách không quá {F1(row.R.S)} m), "
                            + $"lòng {F2(t.BoxW(row.R.DnEff))} x {F2(t.BoxW(row.R.DnEff))} m",
                        $"Đào rãnh sơ bộ: rộng {F2(q.TrenchW)} m x sâu {F2(q.TrenchD)} m x dài {F1(q.Len)} m = {F1(q.Trench)} m³" };
                    return string.Join("\n", un);
                }
                var lines = new List<string>();
                lines.Add($"Chiều dài tuyến {F1(q.Len)} m, rào {F1(q.Fence)} m"
                    + (q.Gates + q.Gaps > 0 ? $" (trừ {q.Gates} cổng {F1(q.GateW)} m, {q.Gaps} khoảng hở {F1(q.GapW)} m)" : ""));
                lines.Add($"{t.PostName}: {q.Posts} {noun}"
                    + (q.GatePosts > 0 ? $", trong đó {q.GatePosts} {noun} cổng" : "")
                    + (q.Corners > 0 ? $", {q.Corners} {noun} góc" : ""));
                // Vertical kinds list sheets, rails, paint per band and frames; other kinds list
                // the panel area and one line per rail at the fence length.
                if (t.Vertical)
                {
                    lines.Add($"{t.PanelName} rộng {F2(q.SheetW)} m: {q.Sheets} tấm, cao {F2(q.PanelH)} m, {F1(q.Area)} m²");
                    lines.Add($"{t.RailTemplate.Name}: {q.RailN} thanh x {F1(q.Fence)} m = {F1(q.RailLen)} m");
                    if (q.Paint.Count > 0)
                    {
                        lines.Add("Sơn mặt ngoài: " + F2(q.PaintArea) + " m²");
                        foreach (var p in q.Paint)
                            lines.Add($"   {p.Name} (cao {F2(p.H)} m): {F2(p.Area)} m²");
                    }
                }
                else
                {
                    if (t.HasPanel) lines.Add($"{t.PanelName}: {F1(q.Area)} m² (cao {F2(q.PanelH)} m)");
                    foreach (var r in t.Rails) lines.Add(r.Name + ": " + F1(q.Fence) + " m");
                }
                if (t.Vertical)
                    lines.Add($"{q.FrameName}: {q.Posts} khung, ống chống {F2(q.BraceLen)} m x {q.Posts} = {F1(q.BraceTotal)} m"
                        + (q.Plates > 0 ? $", {q.Plates} bản mã chân" : ""));
                if (q.DecalImages > 0)
                    lines.Add($"Ảnh decal: {q.DecalImages} lần dán, {F2(q.DecalArea)} m² (chưa cộng lề cắt)");
                if (q.Kick > 0) lines.Add("Ván chặn chân: " + F1(q.Kick) + " m");
                if (q.NetArea > 0) lines.Add($"{q.NetName}: {F1(q.NetArea)} m² (cao {F2(q.NetH)} m, buộc mặt ngoài trụ)");
                if (q.Footings > 0) lines.Add($"Móng trụ bê tông {F2(t.FootW)} x {F2(t.FootD)} x {F2(t.FootH)} m: {q.Footings} móng, {F2(q.FootingVol)} m³");
                return string.Join("\n", lines);
            }
        }

        /// <summary>
        /// `v == 0 ? 0 : v` turns negative zero into 0, so the formatted text never shows "-0,0";
        /// F2 does the same with two decimals.
        /// </summary>
        internal static string F1(double v) => (v == 0 ? 0 : v).ToString("N1", Vn);
        internal static string F2(double v) => (v == 0 ? 0 : v).ToString("N2", Vn);

        /// <summary>Đổi loại cho các mục đã chọn sang một loại trong dự án. Trả thông báo lỗi
        /// khi loại không còn.</summary>
        internal string SwapType(IReadOnlyCollection<string> ids, string typeId)
        {
            // A missing type or a type with no library returns the message; otherwise the swap
            // goes through SwapLib with the type's Id.
            var t = TypeService.Instance.Get(typeId);
            var lib = LibTypeSource.LibOfType(t);
            if (t == null || lib == null) return "Không còn loại này trong dự án. Mở lại danh sách để chọn loại khác.";
            return SwapLib(ids, lib, t.Id, true);
        }

        #endregion
    }
}
