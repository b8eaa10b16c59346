/*
 * Keeps the document's paths, the AnimPathRow collection and the path choices in step, and caches
 * path lengths reported by the viewer. PathLength uses a cached length when present, otherwise the
 * polyline length from the document. A path's cached length is dropped whenever its points or
 * style change or the path is removed, and SelectedScene clears the whole cache. Drawing, renaming
 * and removing edit the document first, then rebuild rows and mark dirty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Anim4D
{
    public partial class AnimSceneVM
    {
        /// <summary>Dời hoặc quay, rỗng khi tắt: gizmo ở viewer đổi chế độ theo đó.</summary>
        public static IReadOnlyList<AnimChoice> GizmoChoices { get; } = new[]
        {
            new AnimChoice("", "Tắt"), new AnimChoice("translate", "Dời"), new AnimChoice("rotate", "Quay"),
        };
        /// <summary>
        /// An empty code means the gizmo is off.
        /// </summary>
        private string _gizmoMode = "";

        private IReadOnlyList<AnimChoice> _pathChoices = Array.Empty<AnimChoice>();
        public ObservableCollection<AnimPathRow> Paths { get; } = new();
        public IReadOnlyList<AnimChoice> PathChoices => _pathChoices;

        /// <summary>Độ dài đường do viewer đo, theo id đường.</summary>
        private readonly Dictionary<string, double> _viewerLengths = new();

        /// <summary>Viewer trả độ dài các đường đã dựng.</summary>
        public void SetViewerLengths(IReadOnlyDictionary<string, double> lengths)
        {
            var changed = false;
            foreach (var (id, v) in lengths)
            {
                // Non-positive lengths are ignored. A value replaces the cached one only when it
                // differs by at least 0.001; for example, 12.3456 followed by 12.3459 changes
                // nothing.
                if (v <= 0) continue;
                if (!_viewerLengths.TryGetValue(id, out var old) || Math.Abs(old - v) >= 0.001)
                {
                    _viewerLengths[id] = v;
                    changed = true;
                }
            }
            // Paths, segment speeds and the hint are refreshed only when some length changed.
            if (!changed) return;
            foreach (var p in Paths) p.Raise();
            foreach (var f in FollowRows) f.RaiseSpeed();
            OnPropertyChanged(nameof(FollowHint));
        }

        private void RebuildPaths()
        {
            var keep = _selectedPath?.Id;
            Paths.Clear();
            var doc = _selectedScene?.Doc;
            if (doc?.Paths != null)
                foreach (var p in doc.Paths) Paths.Add(new AnimPathRow(this, p));
            _pathChoices = Paths.Select(r => new AnimChoice(r.Id, r.Name)).ToList();
            OnPropertyChanged(nameof(PathChoices));
            foreach (var f in FollowRows) f.RaisePathChoices();
            // The selection is restored by id through the field, so PathSelected does not fire
            // here.
            _selectedPath = Paths.FirstOrDefault(r => r.Id == keep);
            OnPropertyChanged(nameof(SelectedPath));
            OnPropertyChanged(nameof(HasPath));
        }

        /// <summary>Độ dài ưu tiên số đo trong viewer, không có thì tính theo đường gấp khúc.</summary>
        public double PathLength(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            if (_viewerLengths.TryGetValue(id, out var v) && v > 0) return v;
            return _selectedScene?.Doc.PathById(id)?.PolylineLength() ?? 0;
        }

        /// <summary>Số chặng đang dùng đường này.</summary>
        public int PathUses(string id)
        {
            if (string.IsNullOrEmpty(id) || _selectedScene == null) return 0;
            // Counts segments across every object in the scene, not only the selected one.
            return _selectedScene.Doc.Objects.Sum(o => o.Follow?.Count(f => f.Path == id) ?? 0);
        }

        /// <summary>
        /// Falls back to "p1" without a scene.
        /// </summary>
        public string NewPathId() => _selectedScene?.Doc.NewPathId() ?? "p1";

        /// <summary>Kiểu vẽ của đường (hoặc đường đang chọn): bo góc hay đường cong, kèm bán kính.</summary>
        public (string Mode, double Radius) DrawStyleFor(string id)
        {
            var p = _selectedScene?.Doc.PathById(id) ?? _selectedPath?.Path;
            // Any spline other than "fillet" is treated as centripetal. Without a radius, or
            // without any path, 6.0 is used.
            return p == null ? ("fillet", 6.0) : (p.Spline == "fillet" ? "fillet" : "centripetal", p.Radius ?? 6.0);
        }

        internal void OnPathStyleEdited(AnimPathRow row)
        {
            // The cached length is dropped, so the polyline length is used until the viewer
            // reports a new one.
            _viewerLengths.Remove(row.Id);
            row.Raise();
            foreach (var f in FollowRows) f.RaiseSpeed();
            OnPropertyChanged(nameof(FollowHint));
            MarkDirty(false);
        }

        public string UniquePathName(string baseName)
        {
            var doc = _selectedScene?.Doc;
            var n = baseName;
            // Tries the base name, then "base 2", "base 3" and so on until the name is unused.
            for (int i = 2; doc?.Paths != null && doc.Paths.Any(p => p.Name == n); i++) n = baseName + " " + i;
            return n;
        }

        /// <summary>Ghi đường vừa vẽ trong vùng 3D: tạo mới hoặc thay điểm của đường có sẵn.</summary>
        public AnimPathRow ApplyDrawnPath(string id, List<double[]> pts, (string Mode, double Radius)? style = null)
        {
            var doc = _selectedScene?.Doc;
            if (doc == null || string.IsNullOrEmpty(id) || pts == null || pts.Count < 2) return null;
            var round = new List<double[]>();
            foreach (var p in pts)
            {
                // Points are rounded to 0.001. Consecutive points closer than 0.01 collapse, so
                // (0,0,0), (0.004,0,0), (1,0,0) keep two points.
                var q = new[] { Math.Round(p[0], 3), Math.Round(p[1], 3), Math.Round(p[2], 3) };
                if (round.Count <= 0 || PointDistance(round[round.Count - 1], q) >= 0.01) round.Add(q);
            }
            // Fewer than two distinct points leaves the document unchanged.
            if (round.Count < 2) return null;
            var path = doc.PathById(id);
            if (path == null)
            {
                // A new path is named from the count plus one. Radius is stored only in fillet
                // mode.
                var num = (doc.Paths?.Count ?? 0) + 1;
                var (mode, radius) = style ?? DrawStyleFor(id);
                path = new AnimPath { Id = id, Name = UniquePathName("Đường " + num), Spline = mode, Radius = mode == "fillet" ? radius : null };
                (doc.Paths ??= new List<AnimPath>()).Add(path);
            }
            // An existing path keeps its name and style; only its points are replaced.
            path.Pts = round;
            path.Normalize();
            _viewerLengths.Remove(id);
            RebuildPaths();
            SelectedPath = Paths.FirstOrDefault(r => r.Id == id);
            foreach (var f in FollowRows) f.RaiseSpeed();
            MarkDirty(true);
            OnPropertyChanged(nameof(FollowHint));
            return _selectedPath;
        }

        public void RenamePath(AnimPathRow row, string name)
        {
            // Blank or unchanged names are ignored, and the stored name is trimmed.
            if (row == null || string.IsNullOrWhiteSpace(name) || row.Path.Name == name) return;
            row.Path.Name = name.Trim();
            RebuildPaths();
            MarkDirty(false);
        }

        /// <summary>Xoá đường cùng các chặng đi theo nó: trả số chặng đã xoá.</summary>
        public int RemovePath(AnimPathRow row)
        {
            var doc = _selectedScene?.Doc;
            if (doc == null || row == null) return 0;
            var n = 0;
            foreach (var o in doc.Objects)
                if (o.Follow != null)
                {
                    // Segments on this path are removed from every object, and the removed count
                    // is summed. Lists that end up empty become null.
                    n += o.Follow.RemoveAll(f => f.Path == row.Id);
                    if (o.Follow.Count == 0) o.Follow = null;
                }
            doc.Paths?.Remove(row.Path);
            if (doc.Paths is { Count: 0 }) doc.Paths = null;
            _viewerLengths.Remove(row.Id);
            RebuildPaths();
            SelectedPath = Paths.FirstOrDefault();
            // Objects that lost all their segments get their move rows back through
            // RebuildPoseRows.
            foreach (var o in Objects) o.RaiseFollow();
            RebuildFollowRows();
            RebuildPoseRows();
            MarkDirty(true);
            return n;
        }

        public bool HasPath => _selectedPath != null;

        public bool HasSelectedFollow => _selectedFollow != null;
    }
}
