using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GalvoFen.Types;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Phần lõi của SiteLayoutVM: trạng thái chọn, lịch sử, đường (Roads), tuyến đang chọn,
    /// ảnh decal, tuyến đi, sửa từ bảng Properties và các phép sửa tài liệu từ vùng 3D.
    /// </summary>
    public sealed partial class SiteLayoutVM : BaseViewModel
    {
        public const int MaxUndo = 100;

        private SiteItemRow _selectedItem;
        private SiteStageRow? _selectedStage;
        private SiteLibRow _selectedLib;
        private SitePlanStageRow _selectedPlanStage;
        private SiteRouteRow _selectedRoute;
        private SiteRoadRow _selectedRoad;
        private SiteCheckResult _check;
        private List<SitePlanStage> _stageDefaults;
        private string _lastUndoKey;
        private DateTime _lastUndoAt;
        private int _plantPreview;
        private bool _plantDone, _plantBusy, _sheetBusy, _adTypeHold, _tbRebuilding;

        /// <summary>Số đo có đơn vị khối lượng: 2 số lẻ, bỏ -0.</summary>
        public static string FQ(double v) => (v == 0 ? 0 : v).ToString("N2", Vn);

        // ---------------- tuyến ----------------

        public SiteRouteRow SelectedRoute
        {
            get => _selectedRoute;
            set
            {
                if (ReferenceEquals(_selectedRoute, value)) return;
                _selectedRoute = value;
                OnPropertyChanged(nameof(SelectedRoute));
                RebuildGates();
                RaiseRoute();
            }
        }

        public bool HasRoutes => Routes.Count > 0;
        public SiteRouteRow FindRoute(string id) => id == null ? null : Routes.FirstOrDefault(r => r.Id == id);
        /// <summary>Tuyến cho bảng Properties (không đổi lựa chọn).</summary>
        public SiteRouteRow PropsRoute(string id) => FindRoute(id);
        public bool RouteIsVertical => _selectedRoute?.R.Kind.Vertical == true;
        public bool CanAddBand => RouteIsVertical && Bands.Count < SiteRouteBand.Max;

        /// <summary>Báo đổi tuyến: dải, ảnh, khối lượng, tóm tắt.</summary>
        public void RaiseRoute()
        {
            RefreshBands();
            // Cùng tuyến, cùng các ảnh: chỉ báo lại từng dòng (không thay dòng đang sửa); khác thì dựng lại.
            var ds = _selectedRoute?.R.Decals ?? new List<SiteRouteDecal>();
            if (Decals.Count == ds.Count && Decals.All(x => ReferenceEquals(x.Route, _selectedRoute)) && Decals.Select(x => x.D).SequenceEqual(ds))
                foreach (var d in Decals) d.Raise();
            else
            {
                Decals.Clear();
                for (int i = 0; i < ds.Count; i++) Decals.Add(new SiteDecalRow(this, _selectedRoute, ds[i], i));
            }
            foreach (var n in new[] { nameof(HasRoutes), nameof(RoutesSummary), nameof(RouteQtyText), nameof(RouteIsVertical),
                                      nameof(CanAddBand), nameof(RouteNotTyped) })
                OnPropertyChanged(n);
        }

        // ---------------- đường ----------------

        public SiteRoadRow SelectedRoad
        {
            get => _selectedRoad;
            set
            {
                if (ReferenceEquals(_selectedRoad, value)) return;
                _selectedRoad = value;
                OnPropertyChanged(nameof(SelectedRoad));
                RaiseRoad();
            }
        }

        public bool HasRoads => Roads.Count > 0;
        public SiteRoadRow FindRoad(string id) => id == null ? null : Roads.FirstOrDefault(r => r.Id == id);

        /// <summary>Đa giác nền do vùng 3D tính (null khi chưa có).</summary>
        public SiteRoadBase RoadBaseOf(string id) => id != null && _roadBase.TryGetValue(id, out var b) ? b : null;

        /// <summary>Số liệu nền đường vùng 3D gửi về (roadQty).</summary>
        public void SetRoadBase(JsonElement msg)
        {
            _roadBase = SiteRoadBase.Parse(msg);
            foreach (var r in Roads) r.RaiseQty();
            RaiseRoad();
        }

        private void LoadRoadRows(string keep)
        {
            Roads.Clear();
            foreach (var r in _doc.Roads ?? new List<SiteRoad>()) Roads.Add(new SiteRoadRow(this, r));
            _selectedRoad = null;
            SelectedRoad = Roads.FirstOrDefault(r => r.Id == keep);
            if (_selectedRoad == null) RaiseRoad();
        }

        /// <summary>Báo đổi đường: dựng lại bảng lớp kết cấu của đường đang chọn.</summary>
        public void RaiseRoad()
        {
            var road = _selectedRoad;
            int n = road?.R.LayersEff.Count ?? 0;
            if (n == RoadLayers.Count && (n == 0 || RoadLayers[0].Road == road)) foreach (var l in RoadLayers) l.Raise();
            else
            {
                RoadLayers.Clear();
                for (int i = 0; i < n; i++) RoadLayers.Add(new SiteRoadLayerRow(this, road, i));
            }
            OnPropertyChanged(nameof(HasRoads));
        }

        /// <summary>Lớp kết cấu riêng của đường (chép từ loại khi chưa có).</summary>
        internal static void EnsureLayers(SiteRoad r) { r.Layers ??= r.LayersEff; }

        private string UniqueRoadName(string baseName)
        {
            var used = new HashSet<string>((_doc.Roads ?? new()).Select(r => r.Name), StringComparer.CurrentCultureIgnoreCase);
            for (var k = 1; ; k++) { var n = baseName + " " + k.ToString(CultureInfo.InvariantCulture); if (!used.Contains(n)) return n; }
        }

        private SiteRoad NewRoad(string name, List<double[]> pts)
        {
            var r = SiteRoad.Create(SiteRoadTypes.Get(NewRoadKind()), name, pts);
            ApplyNewRoadType(r);
            r.Normalize();
            return r;
        }

        /// <summary>Thêm đường mới từ điểm bấm; null khi thiếu điểm.</summary>
        public SiteRoadRow AddRoad(List<double[]> pts, bool closed)
        {
            if (pts == null || pts.Count < 2) return null;
            var r = NewRoad(UniqueRoadName(SiteRoadTypes.Get(NewRoadKind()).Name), pts.Select(p => new[] { p[0], p[1], p[2] }).ToList());
            r.Closed = closed && pts.Count >= 3;
            SiteRoadRow row = null;
            BreakUndoGroup();
            Edit("road-add", () => { (_doc.Roads ??= new()).Add(r); row = new SiteRoadRow(this, r); Roads.Add(row); });
            BreakUndoGroup();
            SelectedRoad = row;
            return row;
        }

        /// <summary>Lưới đường nz+1 ngang, nx+1 dọc từ gốc o theo hướng dir; trả số đường đã thêm.</summary>
        public int AddRoadGrid(double[] o, double[] dir, int nx, double dx, int nz, double dz)
        {
            if (o == null || dir == null || nx < 1 || nz < 1 || !(dx > 0) || !(dz > 0)) return 0;
            var lines = SiteRoad.Grid(o, dir, nx, dx, nz, dz);
            var made = new List<SiteRoad>();
            var baseName = SiteRoadTypes.Get(NewRoadKind()).Name;
            var used = new HashSet<string>((_doc.Roads ?? new()).Select(r => r.Name), StringComparer.CurrentCultureIgnoreCase);
            foreach (var (name, pts) in lines)
            {
                var n = SiteRoadEdit.CopyName(used, baseName + " " + name);
                used.Add(n);
                made.Add(NewRoad(n, pts));
            }
            if (made.Count == 0) return 0;
            BreakUndoGroup();
            Edit("road-grid", () => { (_doc.Roads ??= new()).AddRange(made); foreach (var r in made) Roads.Add(new SiteRoadRow(this, r)); });
            BreakUndoGroup();
            SelectedRoad = Roads.LastOrDefault();
            return made.Count;
        }

        /// <summary>Vẽ lại tim đường đã có; null khi không thấy đường hoặc thiếu điểm.</summary>
        public SiteRoadRow RedrawRoad(string id, List<double[]> pts, bool closed)
        {
            var row = FindRoad(id);
            if (row == null || pts == null || pts.Count < 2) return null;
            BreakUndoGroup();
            Edit("road-redraw", () =>
            {
                row.R.Pts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList();
                row.R.Closed = closed && pts.Count >= 3;
                row.R.Normalize();
            });
            BreakUndoGroup();
            row.RaiseAll();
            SelectedRoad = row;
            RaiseRoad();
            return row;
        }

        public bool RemoveSelectedRoad()
        {
            var row = _selectedRoad;
            if (row == null) return false;
            int at = Roads.IndexOf(row);
            BreakUndoGroup();
            Edit("road-remove", () => { _doc.Roads?.Remove(row.R); Roads.Remove(row); });
            BreakUndoGroup();
            SelectedRoad = Roads.Count == 0 ? null : Roads[Math.Clamp(at, 0, Roads.Count - 1)];
            return true;
        }

        /// <summary>Thêm một lớp kết cấu (chép lớp dưới cùng), tối đa 8 lớp.</summary>
        public bool AddRoadLayer()
        {
            var row = _selectedRoad;
            if (row == null || row.R.LayersEff.Count >= 8) return false;
            BreakUndoGroup();
            Edit("roadlayer-add", () =>
            {
                EnsureLayers(row.R);
                var last = row.R.Layers!.LastOrDefault();
                row.R.Layers.Add(last != null ? last.Copy() : new SiteRoadLayer { Name = "Lớp mới", T = 0.1 });
                row.R.Normalize();
            });
            BreakUndoGroup();
            row.RaiseAll();
            RaiseRoad();
            return true;
        }

        public bool RemoveRoadLayer(SiteRoadLayerRow layer)
        {
            var row = _selectedRoad;
            if (layer == null || row == null || !ReferenceEquals(layer.Road, row) || row.R.LayersEff.Count <= 1) return false;
            BreakUndoGroup();
            Edit("roadlayer-remove", () =>
            {
                EnsureLayers(row.R);
                if (layer.Index < row.R.Layers!.Count) row.R.Layers.RemoveAt(layer.Index);
                row.R.Normalize();
            });
            BreakUndoGroup();
            row.RaiseAll();
            RoadLayers.Clear();
            RaiseRoad();
            return true;
        }

        /// <summary>Bỏ lớp riêng, về kết cấu theo loại đường.</summary>
        public bool ResetRoadLayers()
        {
            var row = _selectedRoad;
            if (row == null || row.R.Layers == null) return false;
            BreakUndoGroup();
            Edit("roadlayer-reset", () => row.R.Layers = null);
            BreakUndoGroup();
            row.RaiseAll();
            RoadLayers.Clear();
            RaiseRoad();
            return true;
        }

        /// <summary>Sửa đường từ vùng 3D (kéo đỉnh, chép, xoá...). Trả câu báo, null khi không áp được.</summary>
        public string ApplyRoadEdit(JsonElement msg)
        {
            string text = null, focus = null;
            int n = ApplyDocEdit("road-edit", d => SiteRoadEdit.Apply(d, msg, out text, out focus));
            if (n == 0) return null;
            if (focus != null) SelectedRoad = FindRoad(focus);
            return text;
        }

        /// <summary>Kéo đỉnh tuyến rào hoặc rải lại đợt cây ngay trên mặt bằng. Trả câu báo, null khi không áp được.</summary>
        public string ApplyPlanPathEdit(string type, JsonElement msg)
        {
            string text = null, focus = null;
            int n = type == "animSiteRouteEdit"
                ? ApplyDocEdit("route-edit", d => SitePathEdit.ApplyRoute(d, msg, out text, out focus))
                : ApplyDocEdit("plant-edit", d => SitePathEdit.ApplyPlant(d, msg, lib => RigOf(lib)?.Name, out text, out _, out focus));
            if (n == 0) return null;
            if (type == "animSiteRouteEdit") { if (focus != null) SelectedRoute = FindRoute(focus); }
            else if (focus != null) SelectedItem = FindRow(focus);
            return text;
        }

        /// <summary>Áp một phép sửa lên bản sao tài liệu; có thay đổi thì ghi một bước hoàn tác và nạp lại các hàng.</summary>
        private int ApplyDocEdit(string key, Func<SiteLayoutDoc, int> apply)
        {
            var copy = _doc.Clone();
            int n = apply(copy);
            if (n == 0) return 0;
            copy.Normalize();
            var keep = _selectedItem?.Id;
            BreakUndoGroup();
            Edit(key, () => _doc = copy);
            BreakUndoGroup();
            SetDoc(_doc, keep);
            return n;
        }

        // ---------------- loại tuyến / đường mới ----------------

        /// <summary>Kiểu của tuyến sẽ vẽ.</summary>
        public string NewRouteType => NewRouteKind();
        public string NewRouteHint
        {
            get
            {
                var k = SiteRouteTypes.Get(NewRouteKind());
                return NewRouteTypeDef() is { } t && SiteFamilies.Get(t.Family) is { } f ? NewTypeHint(k.Hint, f, t) : k.Hint;
            }
        }
        /// <summary>Kiểu của đường sẽ vẽ.</summary>
        public string NewRoadType => NewRoadKind();
        public string NewRoadHint
        {
            get
            {
                var k = SiteRoadTypes.Get(NewRoadKind());
                return NewRoadTypeDef() is { } t ? NewTypeHint(k.Hint, SiteFamilies.RoadFamily, t) : k.Hint;
            }
        }

        // ---------------- lưới đường ----------------

        public int GridNxI { get => _gridNx; set { _gridNx = Math.Clamp(value, 1, 30); OnPropertyChanged(nameof(GridNxI)); } }
        public int GridNzI { get => _gridNz; set { _gridNz = Math.Clamp(value, 1, 30); OnPropertyChanged(nameof(GridNzI)); } }
        public double GridDx { get => _gridDx; set { if (double.IsFinite(value) && value > 0) _gridDx = Math.Round(Math.Clamp(value, 5, 1000), 2); OnPropertyChanged(nameof(GridDx)); } }
        public double GridDz { get => _gridDz; set { if (double.IsFinite(value) && value > 0) _gridDz = Math.Round(Math.Clamp(value, 5, 1000), 2); OnPropertyChanged(nameof(GridDz)); } }

        /// <summary>Cây mặc định cho dải phân cách trồng cây: mẫu đầu tiên của nhóm cây trong thư viện.</summary>
        public string DefaultTreeLib() =>
            (PlantSpecies.FirstOrDefault() ?? Libs.FirstOrDefault(l => !l.HasErrors && l.Group.Contains("Cây", StringComparison.CurrentCultureIgnoreCase)))?.Id;

        // ---------------- ảnh decal ----------------

        /// <summary>Dán ảnh nối tiếp lên tuyến đang chọn, cách nhau khoảng hở, không vắt qua cổng, góc.
        /// Trả (số lần dán, số ảnh không còn chỗ).</summary>
        public (int Placed, int Unplaced) AddDecals(List<(string Id, string Name, int W, int H)> images)
        {
            var row = _selectedRoute;
            if (row == null || images == null || images.Count == 0 || !row.R.Kind.HasPanel) return (0, images?.Count ?? 0);
            var r = row.R;
            var lay = r.Layout();
            // Đoạn trống giữa các góc / cổng.
            var cuts = lay.Posts.Where(p => p.Kind is "corner" or "gate" or "end").Select(p => p.T).ToList();
            var free = new List<(double A, double B)>();
            foreach (var (a, b) in lay.Runs)
            {
                var ks = cuts.Where(c => c > a + 1e-6 && c < b - 1e-6).OrderBy(c => c).Prepend(a).Append(b).ToList();
                for (int i = 0; i + 1 < ks.Count; i++) free.Add((ks[i], ks[i + 1]));
            }
            double cursor = (r.Decals ?? new()).Select(d => d.Start + d.ImgW(r)).DefaultIfEmpty(0).Max() + (r.Decals is { Count: > 0 } ? _newDecalGap : 0);
            var add = new List<SiteRouteDecal>();
            int unplaced = 0;
            foreach (var im in images)
            {
                var d = new SiteRouteDecal { File = im.Id, Name = im.Name, Px = im.W, Py = im.H };
                double w = d.ImgW(r);
                var seg = free.FirstOrDefault(s => Math.Max(s.A, cursor) + w <= s.B + 1e-6);
                if (seg == default) { unplaced++; continue; }
                d.Start = Math.Round(Math.Max(seg.A, cursor), 3);
                cursor = d.Start + w + _newDecalGap;
                add.Add(d);
            }
            if (add.Count == 0) return (0, unplaced);
            BreakUndoGroup();
            Edit("decal-add:" + row.Id, () => { (r.Decals ??= new()).AddRange(add); r.Normalize(); });
            BreakUndoGroup();
            row.RaiseAll();
            RaiseRoute();
            return (add.Count, unplaced);
        }

        public bool RemoveDecal(SiteDecalRow d)
        {
            var row = _selectedRoute;
            if (d == null || row == null || !ReferenceEquals(d.Route, row) || row.R.Decals == null) return false;
            BreakUndoGroup();
            Edit("decal-remove:" + row.Id, () => { row.R.Decals!.Remove(d.D); row.R.Normalize(); });
            BreakUndoGroup();
            row.RaiseAll();
            RaiseRoute();
            return true;
        }

        public void RemoveAllDecals()
        {
            var row = _selectedRoute;
            if (row?.R.Decals == null) return;
            BreakUndoGroup();
            Edit("decal-clear:" + row.Id, () => row.R.Decals = null);
            BreakUndoGroup();
            row.RaiseAll();
            RaiseRoute();
        }

        // ---------------- tuyến đi của người ----------------

        /// <summary>Gán tuyến đi (vẽ trong vùng 3D) cho người có id; null khi không phải người.</summary>
        public SiteItemRow SetWalkPath(string id, List<double[]> pts, bool closed)
        {
            var row = FindRow(id) ?? PpRow;
            if (row?.It.Param?.Person is not { } pe || pts == null || pts.Count < 2) return null;
            var old = pe.WalkPath;
            BreakUndoGroup();
            Edit("walk:" + row.Id, () =>
            {
                row.It.Param.Person!.WalkPath = new SiteWalkPath { Pts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList(), Closed = closed,
                                                                   Speed = old?.Speed ?? 1.2, Back = old?.Back ?? false };
                row.It.Normalize();
            });
            BreakUndoGroup();
            RaisePp();
            return row;
        }

        public bool ClearWalkPath()
        {
            var row = PpRow;
            if (row?.It.Param?.Person?.WalkPath == null) return false;
            BreakUndoGroup();
            Edit("walk:" + row.Id, () => { row.It.Param.Person!.WalkPath = null; row.It.Normalize(); });
            BreakUndoGroup();
            RaisePp();
            return true;
        }

        public string PpWalkText
        {
            get
            {
                if (PpTarget.Person?.WalkPath is not { } w) return "Chưa có tuyến đi.";
                return $"tuyến {w.Length.ToString("N1", Vn)} m{(w.Closed ? " khép kín" : "")}, {w.Speed.ToString("N1", Vn)} m/giây" + (w.On ? "." : " (đang tắt).");
            }
        }

        // ---------------- bảng Properties ----------------

        /// <summary>VM không cửa sổ cho bảng Properties: dựng trên bản sao tài liệu, chọn sẵn đối tượng.</summary>
        public static SiteLayoutVM ForProps(SiteLayoutDoc doc, string kind, List<string> ids, bool crane)
        {
            var vm = new SiteLayoutVM();
            vm.LoadLibs();
            var id = ids?.FirstOrDefault();
            vm.SetDoc(doc, kind is "item" or "items" ? id : null);
            if (kind == "route") vm.SelectedRoute = vm.FindRoute(id);
            else if (kind == "road") vm.SelectedRoad = vm.FindRoad(id);
            if (crane && ids != null)
                vm.SetCheck(new SiteCheckResult { Items = ids.Distinct().ToDictionary(i => i, _ => new SiteCheckItem { Kind = "crane" }) });
            return vm;
        }

        /// <summary>Đặt tư thế khớp cho thiết bị từ bảng Properties (một bước hoàn tác).</summary>
        public void PropsSetPose(SiteItemRow row, Dictionary<string, double> pose)
        {
            if (row == null || pose == null || pose.Count == 0) return;
            BreakUndoGroup();
            Edit("props-pose:" + row.Id, () => { var p = row.It.Pose ??= new(); foreach (var kv in pose) p[kv.Key] = kv.Value; row.It.Normalize(); });
            BreakUndoGroup();
            if (ReferenceEquals(row, _selectedItem)) RebuildPoseRows();
        }

        /// <summary>Sửa tham số của vật dựng theo tham số từ bảng Properties; đổi tham số là đổi mẫu (Lib).</summary>
        public void PropsSetParam(SiteItemRow row, string key, Action<SiteParamDoc> change)
        {
            if (row?.It.Param == null || change == null) return;
            var libBefore = row.It.Lib;
            BreakUndoGroup();
            Edit("props-param:" + key + ":" + row.Id, () =>
            {
                change(row.It.Param);
                row.It.Normalize();
            });
            BreakUndoGroup();
            if (row.It.Lib != libBefore) row.RefreshLib();
            row.RaiseAll();
            RaiseAd();
            RaisePp();
        }

        // ---------------- tư thế ----------------

        /// <summary>Giới hạn trượt của bộ phận theo số đốt / đoạn hiện tại của bộ phận nó bám.</summary>
        private double SlideLimit(RigPart part, RigDocument rig, string extId, double lo0, double hi0, double v)
        {
            double? cur = PoseRows.FirstOrDefault(r => r.Key == extId)?.Value;
            var (lo, hi) = part.RangeAt(rig, lo0, hi0, cur);
            return Math.Clamp(v, Math.Min(lo, hi), Math.Max(lo, hi));
        }
    }
}
