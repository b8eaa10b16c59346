/*
 * Tracks the selected follow row and builds the hint for the selected object's segments. The hint
 * explains why the object cannot follow a path, or lists overlaps, position jumps between
 * consecutive segments, and a last segment running past the scene's end.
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
        public ObservableCollection<AnimFollowRow> FollowRows { get; } = new();

        public AnimFollowRow SelectedFollow
        {
            get => _selectedFollow;
            set { if (SetProperty(ref _selectedFollow, value)) OnPropertyChanged(nameof(HasSelectedFollow)); }
        }
        private AnimFollowRow _selectedFollow;

        public bool ShowFollow => _selectedObject != null && !_selectedObject.IsCluster && !_selectedObject.IsElem;

        /// <summary>
        /// Stricter than ShowFollow: the object must also be placed freely and must not come from
        /// the site layout.
        /// </summary>
        public bool CanFollow => ShowFollow && _selectedObject is { IsFree: true, IsSite: false };

        /// <summary>Hướng dẫn và cảnh báo về các chặng của đối tượng đang chọn.</summary>
        public string FollowHint
        {
            get
            {
                var o = _selectedObject;
                if (o == null || o.IsCluster) return "";
                if (o.IsSite)
                    return "Thiết bị của Bố trí mặt bằng không chạy theo đường được. Muốn xe chạy vào vị trí: bấm Thêm..., chọn xe ở phần thư viện, rồi Thêm chặng cho xe đó. Muốn đổi chỗ đứng theo ngày: dùng mốc Dời tới ở cửa sổ Site.";
                if (!o.IsFree) return "Chỉ đối tượng Đặt tự do mới đi theo đường được.";
                if (Paths.Count == 0) return "Cảnh chưa có đường đi: bấm nút + (Vẽ mới) ở trên rồi bấm các điểm trong vùng 3D.";
                var segs = o.Obj.Follow;
                // A segment's number follows the row order shown. It falls back to list position,
                // and gives 0 when the segment is in neither.
                int No(AnimFollow f)
                {
                    for (int i = 0; i < FollowRows.Count; i++)
                        if (FollowRows[i].F == f) return i + 1;
                    return segs.IndexOf(f) + 1;
                }
                if (segs == null || segs.Count == 0) return "Bấm Thêm chặng: xe chạy theo đường trong khoảng giây đã chọn.";
                var warn = new List<string>();
                // Pairs are checked in list order. Example: a ending at (3, 0.5, 0) and b starting
                // at (3, 2, 0) gives a gap of 1.5, which exceeds 0.5 and is reported.
                for (int i = 1; i < segs.Count; i++)
                {
                    var a = segs[i - 1];
                    var b = segs[i];
                    if (b.T0 < a.T1 - 0.01) warn.Add($"chặng {No(b)} bắt đầu trước khi chặng {No(a)} xong");
                    var gap = PointDistance(PointOn(a.Path, a.U1), PointOn(b.Path, b.U0));
                    if (gap > 0.5) warn.Add($"cuối chặng {No(a)} cách đầu chặng {No(b)} khoảng {gap.ToString("N1", Vn)} m (xe nhảy)");
                }
                var last = segs[^1];
                // The 0.01 margin avoids warning on rounding alone.
                if (last.T1 > Duration + 0.01)
                    warn.Add($"chặng cuối xong ở giây {last.T1.ToString("0.#", Vn)}, sau khi cảnh hết ({Duration.ToString("0.#", Vn)} giây)");
                if (warn.Count <= 0)
                    return "Trước chặng đầu xe đứng ở đầu chặng; hết chặng xe dừng ở cuối chặng chờ chặng sau. Rê chuột vào ô km/h để xem tốc độ.";
                return "Lưu ý: " + string.Join("; ", warn) + ".";
            }
        }
    }
}
