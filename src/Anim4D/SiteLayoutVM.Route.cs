/*
 * Supplies the editable table rows for a site layout: one row per route, one per gate or gap in a
 * route, and one per colour band on a route's panels. Each row wraps a model object and reads
 * through to it. Its setters drop invalid or unchanged input, then pass the change to a private
 * Set. Set does nothing while the owner is loading. Otherwise it runs the mutation and the model's
 * Normalize together inside the owner's Edit, raises change notifications on the row, and calls
 * RaiseRoute on the owner. Gate and band rows also refresh their parent route row, because their
 * edits change that route's quantities. Power-route box settings call Respread after Set, which
 * redistributes the electric boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using GalvoFen.Types;
using GalvoFen.ViewModels;
using Microsoft.Win32;

namespace GalvoFen.Anim4D
{
    /// <summary>Một tuyến trong bảng: loại, cao, khoảng cột, màu, ngày hiện diện.</summary>
    public sealed class SiteRouteRow : BaseViewModel
    {
        /// <summary>
        /// Owner layout view model. It supplies the Loading flag, Edit, the document's route list,
        /// box counts and the type lists that every property here relies on.
        /// </summary>
        readonly SiteLayoutVM _owner;
        /// <summary>
        /// Cached quantities. Null means stale: Qty recomputes lazily from this route and all
        /// document routes on the next read, so any change that affects lengths or posts must clear
        /// this first.
        /// </summary>
        SiteRouteQty _qty;

        public SiteRouteRow(SiteLayoutVM owner, SiteRoute r)
        {
            _owner = owner;
            R = r;
        }
        public SiteRoute R { get; }
        public string Id => R.Id;

        /// <summary>Khối lượng của tuyến, tính lại sau mỗi lần RaiseAll/RaiseQty.</summary>
        public SiteRouteQty Qty => _qty ??= SiteRouteQty.Of(R, _owner.DocRoutes);

        // === Hiển thị: thông số suy ra, đổi thì vẽ lại. ===

        /// <summary>Báo mọi giá trị của dòng đã đổi.</summary>
        public void RaiseAll()
        {
            // The cache is cleared before the notification so that bindings which re-read SubText
            // get fresh numbers. An empty property name tells WPF that every property on the row
            // changed.
            _qty = null;
            OnPropertyChanged(string.Empty);
        }
        /// <summary>Chỉ báo lại dòng tóm tắt và dòng tủ điện.</summary>
        public void RaiseQty()
        {
            // This is a lighter refresh than RaiseAll. It invalidates quantities and re-raises
            // only the two summary strings that depend on other routes or on the box count.
            _qty = null;
            OnPropertyChanged(nameof(SubText));
            OnPropertyChanged(nameof(BoxText));
        }

        /// <summary>
        /// Sửa một thông số qua Edit (hoàn tác được), chuẩn hoá tuyến rồi báo vẽ lại.
        /// </summary>
        void Set(string prop, Action change)
        {
            // While the owner reports Loading, the change is dropped entirely: the model is not
            // touched and nothing is raised.
            if (_owner.Loading)
            {
                return;
            }
            // The edit key is "route:", the route id and the property name, for example
            // "route:R1:H". Normalize runs inside the same action, right after the change, so
            // normalizing is part of the edit itself.
            _owner.Edit("route:" + R.Id + ":" + prop, () =>
            {
                change();
                R.Normalize();
            });
            // The row refreshes itself first, then asks the owner to redraw. RaiseAll also clears
            // the quantity cache, which the owner's redraw may read through Qty.
            RaiseAll();
            _owner.RaiseRoute();
        }

        // --- Loại chung ---

        /// <summary>Tên tuyến; rỗng hoặc không đổi thì bỏ qua.</summary>
        public string Name
        {
            get => R.Name;
            set
            {
                // Null counts as empty and the text is trimmed, so "  North " is stored as
                // "North". An empty result is ignored, which means a route name can never be
                // cleared to blank.
                value = (value ?? "").Trim();
                if (value.Length == 0 || value == R.Name)
                {
                    return;
                }
                Set(nameof(Name), () => R.Name = value);
            }
        }
        /// <summary>
        /// Loại tuyến. Đổi loại thì xoá các thông số riêng của loại cũ rồi áp kiểu mặc định của loại mới.
        /// </summary>
        public string Type
        {
            get => R.Type;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                // The value is resolved to a kind and compared by the kind's Id rather than by the
                // raw text. Any input that resolves to the current kind is therefore a no-op.
                var k = SiteRouteTypes.Get(value);
                if (k.Id == R.Type)
                {
                    return;
                }
                Set(nameof(Type), () =>
                {
                    // H and S take the new kind's defaults. The listed per-kind overrides are
                    // nulled so that their effective getters fall back to the new kind. Fields not
                    // listed here, such as Slope, Net, Frame, Decals and the dates, keep their
                    // values. ApplyDefaultRouteType runs last, so it sees the already cleared
                    // route.
                    R.Type = k.Id;
                    R.H = k.H;
                    R.S = k.S;
                    R.Color = null;
                    R.SheetW = null;
                    R.RailN = null;
                    R.Bands = null;
                    R.Dn = null;
                    R.Cable = null;
                    R.BoxMode = null;
                    R.BoxN = null;
                    R.BoxS = null;
                    R.BoxType = null;
                    R.Material = null;
                    _owner.ApplyDefaultRouteType(R);
                });
            }
        }

        /// <summary>Chiều cao (m).</summary>
        public double H
        {
            get => R.H;
            set
            {
                // Non-finite input is rejected. A difference under 1e-9 counts as unchanged, so
                // committing the same number again does not create an edit. The other numeric
                // setters below use the same guard.
                if (!double.IsFinite(value) || Math.Abs(value - R.H) < 1e-9)
                {
                    return;
                }
                Set(nameof(H), () => R.H = value);
            }
        }
        /// <summary>Khoảng cột (m).</summary>
        public double S
        {
            get => R.S;
            set
            {
                if (!double.IsFinite(value) || Math.Abs(value - R.S) < 1e-9)
                {
                    return;
                }
                Set(nameof(S), () => R.S = value);
            }
        }

        /// <summary>0 = theo bậc (step), 1 = bám mặt đất (follow).</summary>
        public int SlopeIndex
        {
            // Any Slope other than "follow", including null, reads as 0. On set, index 1 maps to
            // "follow" and every other index maps to "step".
            get => R.Slope == "follow" ? 1 : 0;
            set
            {
                var v = value == 1 ? "follow" : "step";
                if (v == R.Slope)
                {
                    return;
                }
                Set(nameof(SlopeIndex), () => R.Slope = v);
            }
        }

        // --- Màu và lưới rào ---

        public bool HasColor => R.Kind.HasColor;
        public bool NetOk => R.Kind.NetOk;

        /// <summary>
        /// Ô Lưới rào trong bảng: 0 kiểu riêng của tuyến, 1..n theo danh sách lưới.
        /// </summary>
        public int NetIndex
        {
            // Indexes are 1-based into SiteRouteNet.All. Index 0 stands for the route's own style.
            get => SiteRouteNet.IndexOf(R.NetEff);
            set
            {
                // Only kinds whose NetOk is true accept a net, and a negative index is ignored.
                if (!NetOk || value < 0)
                {
                    return;
                }
                // Indexes 1 to Count map to All[index - 1].Id. Zero, or any index past the end,
                // maps to null and clears the override. With three nets, 2 gives All[1].Id and 5
                // gives null.
                string id = value >= 1 && value <= SiteRouteNet.All.Count ? SiteRouteNet.All[value - 1].Id : null;
                // The check compares against the effective net, so choosing the net already in
                // effect makes no edit.
                if (id == R.NetEff?.Id)
                {
                    return;
                }
                Set(nameof(NetIndex), () => R.Net = id);
            }
        }

        // --- Đường ống, rãnh ngầm, cáp điện ---

        public bool IsUtil => R.Kind.IsUtil;
        public bool IsBuried => R.Kind.IsBuried;
        public bool IsPower => R.Kind.IsPower;

        /// <summary>Nhãn cáp; rỗng thì xoá.</summary>
        public string CableText
        {
            get => R.CableEff;
            set
            {
                value = (value ?? "").Trim();
                // Only power kinds accept a cable label. Trimmed input is compared with the
                // effective label. Empty text stores null, which leaves CableEff to decide what is
                // shown.
                if (!IsPower || value == R.CableEff)
                {
                    return;
                }
                Set(nameof(CableText), () => R.Cable = value.Length == 0 ? null : value);
            }
        }

        /// <summary>Cách rải tủ: 0 theo khoảng cách, 1 theo số tủ, 2 không rải.</summary>
        public int BoxModeIndex
        {
            // "space" and any unknown mode both read as 0.
            get => R.BoxModeEff switch { "count" => 1, "none" => 2, _ => 0 };
            set
            {
                if (!IsPower || value < 0)
                {
                    return;
                }
                // Any index above 2 falls back to "space". Negative indexes were already rejected
                // above.
                var m = value switch { 1 => "count", 2 => "none", _ => "space" };
                if (m == R.BoxModeEff)
                {
                    return;
                }
                // Respread runs after Set so that spreading uses the mode just stored. Respread
                // checks Loading itself as well.
                Set(nameof(BoxModeIndex), () => R.BoxMode = m);
                Respread();
            }
        }

        /// <summary>
        /// Rải lại tủ điện theo thông số hiện tại của tuyến và báo số tủ bỏ, số tủ rải.
        /// </summary>
        void Respread()
        {
            if (_owner.Loading)
            {
                return;
            }
            // The owner returns how many boxes were removed and how many added. A negative removed
            // count suppresses the status message.
            var (removed, added) = _owner.RespreadBoxes(this);
            if (removed >= 0)
            {
                // Status is an optional callback and is invoked only when it has been assigned.
                _owner.Status?.Invoke($"Rải lại tủ điện của \"{Name}\": bỏ {removed} tủ cũ, rải {added} tủ theo cách rải mới. Ctrl+Z để hoàn tác.");
            }
        }
        public bool BoxBySpace => R.BoxModeEff == "space";
        public bool BoxByCount => R.BoxModeEff == "count";
        public double BoxS
        {
            get => R.BoxSEff;
            set
            {
                // Spacing must be finite and greater than zero. An unchanged value does not
                // trigger a respread.
                if (!IsPower || !double.IsFinite(value) || value <= 0 || Math.Abs(value - R.BoxSEff) < 1e-9)
                {
                    return;
                }
                Set(nameof(BoxS), () => R.BoxS = value);
                Respread();
            }
        }
        public double BoxN
        {
            get => R.BoxNEff;
            set
            {
                // Non-finite input is treated as 1, and the value is rounded with Math.Round's
                // default to-even rule: 2.6 becomes 3 and 2.5 becomes 2.
                int n = (int)Math.Round(double.IsFinite(value) ? value : 1);
                if (!IsPower || n < 1 || n == R.BoxNEff)
                {
                    // Rejected input still raises BoxN so that the bound editor re-reads and shows
                    // the stored count instead of the rejected text.
                    OnPropertyChanged(nameof(BoxN));
                    return;
                }
                Set(nameof(BoxN), () => R.BoxN = n);
                Respread();
            }
        }

        /// <summary>Dòng tóm tắt tủ điện của tuyến.</summary>
        public string BoxText
        {
            get
            {
                if (!IsPower)
                {
                    return "";
                }
                // n is the number of boxes the owner currently holds for this route. dk is what a
                // fresh spread would produce, computed against all document routes, so the user
                // can compare the two before respreading.
                int n = _owner.BoxCount(R.Id);
                int dk = SiteElecSpread.Of(R, _owner.DocRoutes).Count;
                return $"Đang có {n} tủ rải theo tuyến; rải lại sẽ được {dk} tủ" +
                    (R.BoxModeEff == "none" ? " (không rải)" : "") +
                    ". Sửa từng tủ (loại, cỡ, cách lắp): chọn tủ rồi mở tab Người, an ninh, điện.";
            }
        }

        // --- Kích thước ---

        /// <summary>Nhãn chiều cao theo loại tuyến.</summary>
        public string HLabel => R.Kind.HLabel;
        /// <summary>Nhãn đường kính hoặc rộng lòng.</summary>
        public string DnLabel => R.Kind.Util == "channel" ? "Rộng lòng (mm)" : "Đường kính (mm)";
        public double DnMm
        {
            // The value is stored in metres and shown in millimetres, rounded: 0.1 m shows as 100.
            get => Math.Round(R.DnEff * 1000.0);
            set
            {
                // The unchanged check is done in metres, and only utility kinds accept a diameter.
                // Entering 110 stores 0.11.
                if (!IsUtil || !double.IsFinite(value) || value <= 0 || Math.Abs(value / 1000.0 - R.DnEff) < 1e-9)
                {
                    return;
                }
                Set(nameof(DnMm), () => R.Dn = value / 1000.0);
            }
        }
        public bool IsVertical => R.Kind.Vertical;
        /// <summary>Nhãn khoảng cột theo loại tuyến.</summary>
        public string SpacingLabel => R.Kind.SpacingLabel;
        /// <summary>Bề rộng tấm (m).</summary>
        public double SheetW
        {
            get => R.SheetWidth;
            set
            {
                // Sheet width applies only to vertical kinds and must be a positive, finite,
                // changed value.
                if (!IsVertical || !double.IsFinite(value) || value <= 0 || Math.Abs(value - R.SheetWidth) < 1e-9)
                {
                    return;
                }
                Set(nameof(SheetW), () => R.SheetW = value);
            }
        }
        /// <summary>Số thanh ngang; rỗng thì tự động.</summary>
        public double? RailN
        {
            get => R.RailN.HasValue ? R.RailN.Value : null;
            set
            {
                if (!IsVertical)
                {
                    return;
                }
                // Null, non-finite or sub-0.5 input stores null, which means automatic. Other
                // values are rounded, so 3.7 stores 4.
                int? n = value.HasValue && double.IsFinite(value.Value) && value.Value >= 0.5 ? (int)Math.Round(value.Value) : (int?)null;
                if (n == R.RailN)
                {
                    return;
                }
                Set(nameof(RailN), () => R.RailN = n);
            }
        }
        /// <summary>Chú thích số thanh: tự động hay nhập tay.</summary>
        public string RailHint => R.RailN is null ? $"tự động {R.RailAuto} thanh" : $"{R.RailCount} thanh";
        /// <summary>
        /// Màu hiển thị; chọn đúng màu mặc định của loại thì không ghi riêng vào tuyến.
        /// </summary>
        public string Color
        {
            // With no per-route colour, the kind's panel colour is shown.
            get => R.Color ?? R.Kind.PanelColor;
            set
            {
                // Input is compared with the displayed colour. Choosing exactly the kind's panel
                // colour stores null, so the route keeps following the kind default.
                if (string.IsNullOrWhiteSpace(value) || value == Color)
                {
                    return;
                }
                Set(nameof(Color), () => R.Color = value == R.Kind.PanelColor ? null : value);
            }
        }

        /// <summary>Khép kín thành vòng; cần ít nhất 3 điểm.</summary>
        public bool Closed
        {
            get => R.Closed;
            set
            {
                if (value == R.Closed)
                {
                    return;
                }
                // A ring needs at least three points. Closing with fewer is refused, and Closed is
                // raised so the checkbox reverts.
                if (value && R.Pts.Count < 3)
                {
                    OnPropertyChanged(nameof(Closed));
                    return;
                }
                Set(nameof(Closed), () => R.Closed = value);
            }
        }
        /// <summary>Lật mặt tuyến.</summary>
        public bool Flip
        {
            get => R.Flip;
            set
            {
                if (value == R.Flip)
                {
                    return;
                }
                Set(nameof(Flip), () => R.Flip = value);
            }
        }
        /// <summary>Ẩn tuyến.</summary>
        public bool Hidden
        {
            get => R.Hidden;
            set
            {
                if (value == R.Hidden)
                {
                    return;
                }
                Set(nameof(Hidden), () => R.Hidden = value);
            }
        }
        /// <summary>Ngày bắt đầu hiện diện (chỉ lấy phần ngày).</summary>
        public DateTime? FromDate
        {
            get => R.FromDate;
            set
            {
                // The time of day is dropped both for the comparison and for the stored value, so
                // any time on a given day is stored as midnight of that day.
                DateTime? v = value?.Date;
                if (v == R.FromDate)
                {
                    return;
                }
                Set(nameof(FromDate), () => R.FromDate = value?.Date);
            }
        }
        public DateTime? ToDate
        {
            get => R.ToDate;
            set
            {
                DateTime? v = value?.Date;
                if (v == R.ToDate)
                {
                    return;
                }
                Set(nameof(ToDate), () => R.ToDate = value?.Date);
            }
        }

        // --- Ghi chú ---

        /// <summary>Ghi chú của dòng; để rỗng là xoá.</summary>
        public string Note
        {
            // A null note shows as empty. An empty result on set stores null.
            get => R.Note ?? "";
            set
            {
                value = (value ?? "").Trim();
                if (value == (R.Note ?? ""))
                {
                    return;
                }
                Set(nameof(Note), () => R.Note = value.Length == 0 ? null : value);
            }
        }

        // === Dán ảnh lên tấm ===

        public bool HasPanel => R.Kind.HasPanel;
        /// <summary>
        /// True only when Decals is non-null and has at least one entry.
        /// </summary>
        public bool HasDecal => R.Decals is { Count: > 0 };

        /// <summary>Dòng tóm tắt các lần dán ảnh.</summary>
        public string DecalText
        {
            get
            {
                if (!R.Kind.HasPanel)
                {
                    return "Kiểu rào này không có tấm để dán ảnh.";
                }
                var all = R.Decals;
                if (all == null || all.Count == 0)
                {
                    return "Chưa dán ảnh. Chọn mặt dán, khoảng cách rồi bấm Thêm ảnh (chọn được nhiều ảnh PNG, JPG 1 lần): ảnh giữ đúng tỉ lệ, xếp nối tiếp dọc tuyến, không vắt qua cổng, góc.";
                }
                // Images are counted by distinct File. The outer and inner face counts are taken
                // separately, so a decal that is on both faces counts in both.
                var files = all.Select(d => d.File).Distinct().Count();
                var outs = all.Count(d => d.OnOut);
                var ins = all.Count(d => d.OnIn);
                var s = $"{all.Count} lần dán từ {files} ảnh: mặt ngoài {outs}, mặt trong {ins}.";
                // Ảnh có độ phân giải in quá thấp.
                double dpi = all.Min(d => d.Dpi(R));
                if (dpi < 20)
                {
                    s += " Có ảnh in chỉ khoảng " + dpi.ToString("N0", SiteLayoutVM.Vn) + " điểm ảnh mỗi inch (thấp, nhìn gần sẽ vỡ hạt).";
                }
                // Ảnh không còn file trong dự án.
                if (all.Any(d => SiteDecalStore.ProjectPath(d.File) == null))
                {
                    s += " Có ảnh không còn file trong dự án, xoá dòng đó rồi thêm lại.";
                }
                return s;
            }
        }

        /// <summary>
        /// Cạnh dưới chung của mọi lần dán; null khi các lần dán khác nhau.
        /// </summary>
        public double? DecalBottomAll
        {
            get
            {
                var all = R.Decals;
                if (all == null || all.Count == 0)
                {
                    return null;
                }
                // The first decal's bottom edge is the reference. The shared value is returned
                // only when every decal is within 1e-6 of it; otherwise the result is null so the
                // editor shows a mixed value as blank.
                double v = all[0].BandB(R);
                return all.All(d => Math.Abs(d.BandB(R) - v) < 1e-6) ? v : null;
            }
            set
            {
                // Null, non-finite input and a route without a decal list are ignored. Otherwise
                // Bottom is written on every decal inside one edit.
                if (value is not double v || !double.IsFinite(v) || R.Decals == null)
                {
                    return;
                }
                Set(nameof(DecalBottomAll), () =>
                {
                    foreach (var d in R.Decals)
                    {
                        d.Bottom = v;
                    }
                });
            }
        }
        public double? DecalTopAll
        {
            get
            {
                var all = R.Decals;
                if (all == null || all.Count == 0)
                {
                    return null;
                }
                // Works the same way as DecalBottomAll, but for the top edge: BandT is read, and
                // Top is written on every decal.
                double v = all[0].BandT(R);
                return all.All(d => Math.Abs(d.BandT(R) - v) < 1e-6) ? v : null;
            }
            set
            {
                if (value is not double v || !double.IsFinite(v) || R.Decals == null)
                {
                    return;
                }
                Set(nameof(DecalTopAll), () =>
                {
                    foreach (var d in R.Decals)
                    {
                        d.Top = v;
                    }
                });
            }
        }

        /// <summary>Chiều dài miếng in; mặc định gấp 10 lần bề rộng tấm.</summary>
        public double DecalPieceLen
        {
            // With no stored length, the default is ten times the sheet width, rounded to 3
            // decimals: a 1.2 m sheet gives 12 m. The setter compares against this displayed
            // value, so entering the default while unset stores nothing.
            get => R.DecalPiece is double v ? v : Math.Round(R.SheetWidth * 10.0, 3);
            set
            {
                if (!IsVertical || !double.IsFinite(value) || Math.Abs(value - DecalPieceLen) < 1e-9)
                {
                    return;
                }
                Set(nameof(DecalPieceLen), () => R.DecalPiece = value);
            }
        }

        /// <summary>Tóm tắt bảng in: số miếng và tổng diện tích.</summary>
        public string DecalPrintText
        {
            get
            {
                if (!HasDecal)
                {
                    return "";
                }
                // Each piece is a tuple whose Item3 carries W and H. The area is the sum of W × H
                // over all pieces. Zero pieces means no decal falls on a fence stretch.
                var pieces = SiteDecalPrint.AllPieces(R);
                return pieces.Count == 0
                    ? "Không ảnh nào nằm trên đoạn rào (xem cột Bắt đầu)."
                    : $"Bảng in: {pieces.Count} miếng, tổng {SiteLayoutVM.F(pieces.Sum(x => x.Item3.W * x.Item3.H))} m² (chưa cộng lề cắt).";
            }
        }

        // --- Khung: kiểu khung, chống và giằng ---

        /// <summary>0 = chống xiên, 1 = khung cong.</summary>
        public int FrameIndex
        {
            get => R.Frame == "cong" ? 1 : 0;
            set
            {
                // Index 1 maps to "cong" and every other index to null. Only vertical kinds accept
                // the change. Switching also nulls BraceH and BraceD, so the effective brace
                // values fall back to the defaults for the new frame style.
                string v = value == 1 ? "cong" : null;
                if (v == R.Frame || !IsVertical)
                {
                    return;
                }
                Set(nameof(FrameIndex), () => { R.Frame = v; R.BraceH = null; R.BraceD = null; });
            }
        }

        /// <summary>Cao điểm chống.</summary>
        public double BraceH
        {
            // Reads and compares the effective value, so entering the current default when nothing
            // is stored still counts as unchanged.
            get => R.BraceHEff;
            set
            {
                if (!IsVertical || !double.IsFinite(value) || Math.Abs(value - R.BraceHEff) < 1e-9)
                {
                    return;
                }
                Set(nameof(BraceH), () => R.BraceH = value);
            }
        }

        /// <summary>Khoảng cách từ cột đến chân chống.</summary>
        public double BraceD
        {
            get => R.BraceDEff;
            set
            {
                if (!IsVertical || !double.IsFinite(value) || Math.Abs(value - R.BraceDEff) < 1e-9)
                {
                    return;
                }
                Set(nameof(BraceD), () => R.BraceD = value);
            }
        }

        /// <summary>Tóm tắt cách dựng khung.</summary>
        public string FrameHint => R.CurveFrame
            ? $"Cột ống tròn, ống chống D42 uốn cong dài {SiteLayoutVM.F(R.BraceLen)} m mỗi khung, bản mã có sườn ở chân cột và chân chống"
            : $"Chống xiên, giằng chân hộp 40 dài {SiteLayoutVM.F(R.BraceLen)} m mỗi khung";

        // === Tóm tắt ===
        public string TypeName => R.Label;
        /// <summary>
        /// There are three formats. Power routes show length, posts, shared posts if any, and the
        /// box count. Utility routes show length and posts. All other routes show fence length and
        /// posts, plus gates and gaps only when they are above zero.
        /// </summary>
        public string SubText
        {
            get
            {
                var q = Qty;
                if (R.Kind.IsPower)
                {
                    return $"{SiteLayoutVM.F1(q.Len)} m, {q.Posts} {R.Kind.PostWord}" + (q.Shared > 0 ? $" (+{q.Shared} cột dùng chung)" : "") +
                           $", {_owner.BoxCount(R.Id)} tủ điện" + (R.Closed ? ", khép kín" : "");
                }
                if (R.Kind.IsUtil)
                {
                    return $"{SiteLayoutVM.F1(q.Len)} m, {q.Posts} {R.Kind.PostWord}" + (R.Closed ? ", khép kín" : "");
                }
                string s = $"{SiteLayoutVM.F1(q.Fence)} m, {q.Posts} {R.Kind.PostWord}";
                if (q.Gates > 0)
                {
                    s += $", {q.Gates} cổng";
                }
                if (q.Gaps > 0)
                {
                    s += $", {q.Gaps} khoảng hở";
                }
                return s + (R.Closed ? ", khép kín" : "");
            }
        }

        // === Trạng thái và kiểu ===

        public string StateText => (R.Hidden ? "Ẩn" : "") + ((R.FromDate == null && R.ToDate == null) ? "" : (R.Hidden ? ", " : "") + "Theo ngày");
        public string PresenceText => R.PresenceText;
        public bool IsFence => SiteFamilies.IsFenceKind(R.Type);
        public bool NotTyped => !IsFence;
        public string KindLabel => "Loại";
        /// <summary>
        /// Falls back to "fence" when the route type has no family.
        /// </summary>
        public string FamilyId => SiteFamilies.RouteFamilyId(R.Type) ?? "fence";

        /// <summary>Danh sách kiểu để chọn.</summary>
        public List<TypeDef> TypeChoices => IsFence ? _owner.FenceTypes : _owner.UtilTypeDefs;

        /// <summary>
        /// Kiểu đang dùng của tuyến. Gán thì giao cho AssignRouteType.
        /// </summary>
        public string TypeId
        {
            get
            {
                // Null when the route kind has no family. Otherwise TypeCore works out the current
                // type from the route, wrapped in SiteRouteHost, together with the family and that
                // family's types from TypeService.
                var family = SiteFamilies.RouteFamilyOfKind(R.Type);
                return family == null ? null :
                    TypeCore.CurrentTypeId(new SiteRouteHost(R), family, TypeService.Instance.Of(family.Id));
            }
            set
            {
                // Only a non-empty id that differs from the current one is passed on. The
                // assignment goes through the owner's AssignRouteType rather than through Set.
                if (!string.IsNullOrEmpty(value) && value != TypeId)
                {
                    _owner.AssignRouteType(this, value);
                }
            }
        }

        /// <summary>Báo lại các thuộc tính về kiểu.</summary>
        public void RaiseType()
        {
            // Raises only the type-related properties, which is narrower than RaiseAll's refresh
            // of everything.
            OnPropertyChanged(nameof(TypeChoices));
            OnPropertyChanged(nameof(FamilyId));
            OnPropertyChanged(nameof(TypeId));
            OnPropertyChanged(nameof(IsFence));
            OnPropertyChanged(nameof(NotTyped));
            OnPropertyChanged(nameof(KindLabel));
        }
    }

    /// <summary>Một cổng hoặc khoảng hở trong tuyến: vị trí, rộng, tên.</summary>
    public sealed class SiteGateRow : BaseViewModel
    {
        /// <summary>
        /// Owner layout view model, used for Loading, Edit and the redraw.
        /// </summary>
        readonly SiteLayoutVM _owner;
        public SiteGateRow(SiteLayoutVM owner, SiteRouteRow route, SiteRouteGate g)
        {
            _owner = owner;
            Route = route;
            G = g;
        }
        public SiteRouteRow Route { get; }
        public SiteRouteGate G { get; }

        /// <summary>Sửa một thông số cổng qua Edit (hoàn tác được).</summary>
        void Set(string prop, Action change)
        {
            if (_owner.Loading)
            {
                return;
            }
            // The key is "gate:", the parent route id and the property name. Normalize runs on the
            // gate inside the same edit action.
            _owner.Edit("gate:" + Route.Id + ":" + prop, () =>
            {
                change();
                G.Normalize();
            });
            // The refresh runs in order: this row, then the parent route row, because a gate
            // changes its fence length and gate or gap counts, then the owner's redraw.
            OnPropertyChanged(string.Empty);
            Route.RaiseAll();
            _owner.RaiseRoute();
        }

        /// <summary>0 = cổng, 1 = khoảng hở.</summary>
        public int KindIndex
        {
            get => G.Kind == "gap" ? 1 : 0;
            set
            {
                // Index 1 maps to "gap" and every other index to "gate".
                var v = value == 1 ? "gap" : "gate";
                if (v == G.Kind)
                {
                    return;
                }
                Set(nameof(KindIndex), () => G.Kind = v);
            }
        }
        public double At
        {
            get => G.At;
            set
            {
                if (!double.IsFinite(value) || Math.Abs(value - G.At) < 1e-9)
                {
                    return;
                }
                // The position is clamped at zero when stored. The unchanged check runs before the
                // clamp, so entering -2 while At is 3 stores 0.
                Set(nameof(At), () => G.At = Math.Max(0, value));
            }
        }
        public double W
        {
            get => G.W;
            set
            {
                if (!double.IsFinite(value) || Math.Abs(value - G.W) < 1e-9)
                {
                    return;
                }
                Set(nameof(W), () => G.W = value);
            }
        }
        /// <summary>Tên riêng của cổng; để rỗng là xoá.</summary>
        public string Name
        {
            // A null name shows as empty. An empty result on set stores null.
            get => G.Name ?? "";
            set
            {
                value = (value ?? "").Trim();
                if (value == (G.Name ?? ""))
                {
                    return;
                }
                Set(nameof(Name), () => G.Name = value.Length == 0 ? null : value);
            }
        }
    }

    /// <summary>
    /// Một dải màu trên tấm của tuyến: tên, màu, chiều cao.
    /// </summary>
    public sealed class SiteBandRow : BaseViewModel
    {
        /// <summary>
        /// The row keeps the band's position, not the band object itself. Cur looks the band up
        /// again on each read, so the row follows changes to the band list.
        /// </summary>
        public SiteBandRow(SiteLayoutVM owner, SiteRouteRow route, int index)
        {
            _owner = owner;
            Route = route;
            Index = index;
        }

        public SiteRouteRow Route { get; }
        public int Index { get; }
        readonly SiteLayoutVM _owner;

        /// <summary>
        /// Reads the route's effective band list. An index past its end returns a fresh empty band,
        /// so the getters do not throw when the list shrinks.
        /// </summary>
        SiteRouteBand Cur
        {
            get
            {
                var list = Route.R.BandsEff();
                return Index < list.Count ? list[Index] : new SiteRouteBand();
            }
        }

        /// <summary>Báo mọi giá trị của dòng đã đổi.</summary>
        public void Raise() => OnPropertyChanged(string.Empty);

        /// <summary>
        /// Sửa một thông số của dải qua Edit (hoàn tác được), rồi báo tuyến vẽ lại.
        /// </summary>
        void Set(string prop, Action<SiteRouteBand> change)
        {
            if (_owner.Loading)
            {
                return;
            }
            // The key is "band:", the route id, the band index and the property name, for example
            // "band:R1:0:Color".
            _owner.Edit($"band:{Route.Id}:{Index}:{prop}", () =>
            {
                // EnsureBands runs before indexing so that Bands exists. If the index is still out
                // of range, the change is skipped, but Normalize and the edit still run.
                SiteLayoutVM.EnsureBands(Route.R);
                if (Index < Route.R.Bands.Count)
                {
                    change(Route.R.Bands[Index]);
                }
                Route.R.Normalize();
            });
            Route.RaiseAll();
            _owner.RaiseRoute();
        }

        /// <summary>Dải trên cùng không có chiều cao: chiếm phần còn lại của tấm.</summary>
        public bool IsTop => Index == Route.R.BandsEff().Count - 1;
        public bool CanEditH => !IsTop;
        public string No => (Index + 1).ToString(CultureInfo.InvariantCulture);

        public string Name
        {
            get => Cur.Name ?? "";
            set
            {
                value = (value ?? "").Trim();
                if (value == (Cur.Name ?? ""))
                {
                    return;
                }
                Set(nameof(Name), b => b.Name = value.Length == 0 ? null : value);
            }
        }

        /// <summary>Màu "#RRGGBB"; nhập sai thì không đổi, trả lại màu cũ.</summary>
        public string Color
        {
            get => Cur.Color;
            set
            {
                // NormHex returns null for input it cannot normalise. Color is then raised so the
                // editor shows the previous colour again. Matching colours are compared
                // case-insensitively.
                string v = SiteRouteBand.NormHex(value);
                if (v == null)
                {
                    OnPropertyChanged(nameof(Color));
                    return;
                }
                if (string.Equals(v, Cur.Color, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                Set(nameof(Color), b => b.Color = v);
            }
        }

        /// <summary>Ô màu mẫu; mã sai thì trong suốt.</summary>
        public Brush Swatch
        {
            get
            {
                // ColorConverter parses the stored text. Null or unparsable text throws and falls
                // back to transparent. Freeze makes the brush unmodifiable.
                try
                {
                    var b = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(Cur.Color));
                    b.Freeze();
                    return b;
                }
                catch
                {
                    return Brushes.Transparent;
                }
            }
        }

        public double H
        {
            get => Cur.H;
            set
            {
                // The top band, negative heights, non-finite input and unchanged values are
                // rejected. A height of zero is allowed.
                if (IsTop || !double.IsFinite(value) || value < 0 || Math.Abs(value - Cur.H) < 1e-9)
                {
                    return;
                }
                Set(nameof(H), b => b.H = value);
            }
        }
        /// <summary>
        /// Area is the route's fence length times this band's height, rounded to 3 decimals: 50 m ×
        /// 0.4 m gives 20.
        /// </summary>
        public string AreaText => SiteLayoutVM.F2(Math.Round(Route.Qty.Fence * Cur.H, 3));
        public string HTip => IsTop ? "Dải trên cùng: phần còn lại của chiều cao tấm" : "Cao dải (m), dải trên cùng tự lấy phần còn lại";
    }
}
