/*
 * A WPF dialog that splits a spiral ramp into sloped arc segments. It reads the centre, radii,
 * start angle, direction, turns, rise per turn and segments per turn from text boxes, previews the
 * segments in plan on a canvas, and places them through ElementEdit.PlaceRamp. ShowFor is the
 * entry point: it checks that a project is open, builds the window with the active level as a
 * hint, and returns the report set by a successful OK. Each edit goes through Any_Changed, which
 * calls Redraw and Refresh. Both rebuild the request from the boxes via Req, so the inputs are the
 * only working state. Inputs are kept per template id in a static dictionary that lives for the
 * process; it is written on OK or cancel and read back by Fill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalvoFen.Building;

namespace GalvoFen.Evnovik
{
    /// <summary>
    /// RampWin.xaml.cs
    /// Hộp thoại «Ram xoắn»: chia ram xoắn thành các đoạn dốc theo cung, xem trước
    /// mặt bằng và đặt các đoạn vào dự án.
    /// </summary>
    public partial class RampWIN : Window
    {
        /// <summary>Tiếng Việt.</summary>
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>Nhớ các ô nhập theo HỌ thư viện: quay lại sẽ hiện thông số đã dùng.</summary>
        private static readonly Dictionary<string, Last> _last
            = new(StringComparer.Ordinal);

        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(51, 51, 51));
        /// <summary>
        /// FillA and FillB are the same blue at different alpha, so neighbouring segments in the
        /// preview can be told apart.
        /// </summary>
        private static readonly Brush FillA = new SolidColorBrush(Color.FromArgb(51, 30, 111, 217));
        private static readonly Brush FillB = new SolidColorBrush(Color.FromArgb(26, 30, 111, 217));
        private static readonly Brush Arrow = new SolidColorBrush(Color.FromRgb(208, 33, 33));

        /// <summary>Mục chọn (Value/Label).</summary>
        public sealed class Opt
        {
            public string Value { get; init; } = "";
            public string Label { get; init; } = "";
        }

        /// <summary>Thông số đã nhập lần trước của một họ.</summary>
        private sealed class Last
        {
            /// <summary>
            /// Values are stored as the raw text typed, not parsed numbers, so an invalid entry
            /// comes back as typed. These defaults apply the first time a template is drawn. Z0 and
            /// Rise are in millimetres, because Req divides them by 1000.
            /// </summary>
            public string Fam = "";
            public string Type = "";
            public string Base = "";
            public string Z0 = "0";
            public string Cx = "0";
            public string Cy = "0";
            public string R1 = "4";
            public string R2 = "8";
            public string A0 = "0";
            public string Dir = "ccw";
            public string Turns = "1";
            public string Rise = "3300";
            public string Seg = "4";
        }

        /// <summary>Họ thư viện đang vẽ.</summary>
        private readonly string _tpl;

        /// <summary>Danh từ đếm được của HỌ đang vẽ: «thang», «ram»...</summary>
        private readonly string _word;

        /// <summary>Id tầng gợi ý cho ô chọn tầng.</summary>
        private readonly string _levelHint;

        /// <summary>Đang nạp ô (tránh sự kiện lòng vòng).</summary>
        private bool _filling;

        /// <summary>Dòng tóm tắt khi đã bấm «Đặt» (để gọi bên ngoài lấy kết quả).</summary>
        private string _report;

        /// <summary>
        /// Fill runs here, before Loaded, so the first preview and summary wait for the Loaded
        /// handler. Redraw needs a loaded, sized canvas.
        /// </summary>
        private RampWIN(string tplId, string levelHint)
        {
            InitializeComponent();
            _tpl = tplId;
            _levelHint = levelHint;
            // Danh từ đếm được lấy theo họ đang vẽ.
            _word = Evnovik.EvnovikTemplates.Get(tplId)?.Word ?? "sàn";
            TxtTitle.Text = "Ram xoắn (các đoạn " + _word + " dốc theo cung)";
            Title = TxtTitle.Text;
            CbDir.ItemsSource = new List<Opt>
            {
                new() { Value = "ccw", Label = "Ngược chiều kim đồng hồ" },
                new() { Value = "cw", Label = "Thuận chiều kim đồng hồ" },
            };
            Fill();
            Loaded += (_, _) => { Redraw(); Refresh(); };
        }

        /// <summary>
        /// Mở hộp thoại. Trả dòng tóm tắt nếu đặt được, không thì null.
        /// </summary>
        /// <param name="owner">Cửa sổ cha.</param>
        /// <param name="tplId">Họ cần vẽ.</param>
        public static string ShowFor(Window owner, string tplId)
        {
            // Without an open project the dialog is not built and null is returned.
            if (!Types.TypeService.Instance.HasProject)
            {
                BTMessage.Show(owner, "Chưa mở dự án. Mở hoặc tạo dự án trước.", "Ram xoắn",
                    MessageButtons.OK, MessageInfo.Information, MessageResult.None);
                return null;
            }
            string levelHint = null;
            // A failure to read the active level is swallowed, so the dialog still opens, just
            // with no level hint.
            try { levelHint = GalvoFen.Plan.PlanViewService.ActiveLevelId(); }
            catch { levelHint = null; }
            RampWIN w = new(tplId, levelHint);
            // The owner is attached only when it is visible; otherwise the window centres on the
            // screen.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
            }
            else { w.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            w.ShowDialog();
            // _report is set only after a successful placement in BtnOk_Click, so cancel, Escape
            // or closing the window returns null.
            return w._report;
        }

        /// <summary>
        /// Formats with the vi-VN culture, so the decimal separator is a comma, and trailing zeros
        /// are dropped by the # pattern. For example, F(2.5, 3) gives "2,5" and F(3.3, 0) gives
        /// "3". NaN and infinity print as 0.
        /// </summary>
        private static string F(double v, int dec)
        {
            if (!double.IsFinite(v)) v = 0;
            return v.ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn);
        }

        /// <summary>Đổ các ô từ bản nhớ của họ đang vẽ.</summary>
        private void Fill()
        {
            // The flag stops the selection-changed handlers from reloading types or redrawing
            // while items are swapped in. The finally block clears it even if loading throws.
            _filling = true;
            try
            {
                _last.TryGetValue(_tpl, out Last last);
                last ??= new Last();
                List<Opt> fams = EvnovikLibrary.Instance.OfTemplate(_tpl)
                    .OrderBy(f => f.Row.Name, StringComparer.CurrentCulture)
                    .Select(f => new Opt { Value = f.FamilyId, Label = f.Row.Name }).ToList();
                CbFam.ItemsSource = fams;
                // Falls back to the first family by name if the remembered one is gone; the
                // selection is null if the library has none.
                CbFam.SelectedItem = fams.FirstOrDefault(o => o.Value == last.Fam) ?? fams.FirstOrDefault();
                FillTypes(last.Type);
                List<Opt> lvs = BuildingService.Instance.Doc.Levels.OrderBy(x => x.Elev)
                    .Select(x => new Opt { Value = x.Id, Label = x.Name + "  (" + F(x.Elev, 3) + " m)" })
                    .ToList();
                CbBase.ItemsSource = lvs;
                // Level priority is the active view level, then the remembered base, then the
                // lowest level, since the list is ordered by elevation.
                CbBase.SelectedItem = lvs.FirstOrDefault(o => o.Value == _levelHint)
                    ?? lvs.FirstOrDefault(o => o.Value == last.Base) ?? lvs.FirstOrDefault();
                TxtZ0.Text = last.Z0;
                TxtCx.Text = last.Cx;
                TxtCy.Text = last.Cy;
                TxtR1.Text = last.R1;
                TxtR2.Text = last.R2;
                TxtA0.Text = last.A0;
                TxtTurns.Text = last.Turns;
                TxtRise.Text = last.Rise;
                TxtSeg.Text = last.Seg;
                CbDir.SelectedValue = last.Dir;
                // If the remembered direction matches no item, the index stays -1 and the first
                // option (counter-clockwise) is forced.
                if (CbDir.SelectedIndex < 0) CbDir.SelectedIndex = 0;
            }
            finally { _filling = false; }
        }

        /// <summary>Đổ ô loại theo họ đang chọn.</summary>
        private void FillTypes(string keep)
        {
            string fam = (CbFam.SelectedItem as Opt)?.Value ?? "";
            EvnovikFamily f = EvnovikLibrary.Instance.Get(fam);
            // No family gives an empty type list and a null selection, which Req then rejects.
            List<Opt> types = fam.Length == 0 ? new List<Opt>()
                : Types.TypeService.Instance.Of(fam)
                    .Select(t => new Opt { Value = t.Id, Label = t.Name }).ToList();
            CbType.ItemsSource = types;
            // Ưu tiên loại đã chọn, rồi loại mặc định của thư viện.
            CbType.SelectedItem = types.FirstOrDefault(o => o.Value == keep)
                ?? types.FirstOrDefault(o => o.Value == f?.Def.DefaultTypeId)
                ?? types.FirstOrDefault();
        }

        /// <summary>Đọc ô → yêu cầu xoắn; lỗi thì trả thông báo.</summary>
        private ElementEdit.RampReq Req(out string err)
        {
            // Checks run in a fixed order: family, type, level, then each number. The first
            // failure sets err and stops.
            err = null;
            string fam = (CbFam.SelectedItem as Opt)?.Value ?? "";
            string type = (CbType.SelectedItem as Opt)?.Value ?? "";
            string baseId = (CbBase.SelectedItem as Opt)?.Value ?? "";
            if (fam.Length == 0)
            {
                err = "Dự án chưa có thư viện " + _word + ": nạp thư viện trước.";
                return null;
            }
            if (type.Length == 0) { err = "Thư viện chưa có loại nào."; return null; }
            if (baseId.Length == 0) { err = "Dự án chưa có tầng."; return null; }
            string bad = null;
            bool Num(TextBox t, string name, out double v)
            {
                // The local function records the label of the first box that fails to parse, for
                // the error message.
                if (SlopeWIN.TryNum(t.Text, out v)) return true;
                bad = name + " phải là số.";
                return false;
            }
            if (!Num(TxtZ0, "Cao độ đầu ram", out double z0)
                || !Num(TxtCx, "Tâm X", out double cx)
                || !Num(TxtCy, "Tâm Y", out double cy)
                || !Num(TxtR1, "Bán kính trong", out double r1)
                || !Num(TxtR2, "Bán kính ngoài", out double r2)
                || !Num(TxtA0, "Góc bắt đầu", out double a0)
                || !Num(TxtTurns, "Số vòng", out double turns)
                || !Num(TxtRise, "Chênh cao mỗi vòng", out double rise)
                || !Num(TxtSeg, "Số đoạn mỗi vòng", out double seg))
            {
                err = bad;
                return null;
            }
            // Segments per turn must be a whole number from 2 to 72, within 1e-9. For example, 4
            // and 4.0 pass, while 4.5 and 1 fail.
            if (seg < 2 || seg > 72 || Math.Abs(seg - Math.Round(seg)) > 1e-9)
            {
                err = "Số đoạn mỗi vòng là số nguyên từ 2 tới 72.";
                return null;
            }
            // Clockwise negates the sweep. For example, 1.5 turns clockwise gives SweepDeg = -540.
            double sign = (CbDir.SelectedValue as string == "cw") ? -1 : 1;
            // Z0 and rise per turn are converted from millimetres to metres (3300 becomes 3.3);
            // centre and radii are passed unscaled.
            ElementEdit.RampReq req = new()
            {
                Fam = fam, Type = type, Base = baseId,
                CX = cx, CY = cy, R1 = r1, R2 = r2,
                StartDeg = a0, SweepDeg = sign * 360 * turns,
                RisePerTurn = rise / 1000.0, SegPerTurn = (int)Math.Round(seg),
                Z0 = z0 / 1000.0,
            };
            // ElementEdit.CheckRamp gets the final say. The request is returned only when it
            // reports no error.
            err = ElementEdit.CheckRamp(req);
            return err == null ? req : null;
        }

        private void Remember()
        {
            // Replaces this template's entry as a whole, keeping text as typed so that invalid
            // entries are restored too.
            _last[_tpl] = new Last
            {
                Fam = (CbFam.SelectedItem as Opt)?.Value ?? "",
                Type = (CbType.SelectedItem as Opt)?.Value ?? "",
                Base = (CbBase.SelectedItem as Opt)?.Value ?? "",
                Z0 = TxtZ0.Text, Cx = TxtCx.Text, Cy = TxtCy.Text,
                R1 = TxtR1.Text, R2 = TxtR2.Text, A0 = TxtA0.Text,
                Dir = CbDir.SelectedValue as string ?? "ccw",
                Turns = TxtTurns.Text, Rise = TxtRise.Text, Seg = TxtSeg.Text,
            };
        }

        /// <summary>Tóm tắt dưới ô nhập + bật «Đặt». Lỗi thì màu nguy hiểm.</summary>
        private void Refresh()
        {
            // The OK button is enabled only while the inputs form a valid request. On error the
            // summary is cleared and the message shown in red.
            ElementEdit.RampReq req = Req(out string err);
            BtnOk.IsEnabled = req != null;
            if (req == null)
            {
                TxtInfo.Text = "";
                Status(err ?? "", true);
                return;
            }
            (int n, double segDeg) = ElementEdit.RampSegments(req);
            double turns = Math.Abs(req.SweepDeg) / 360;
            double rm = (req.R1 + req.R2) / 2;
            double rise = req.RisePerTurn;
            // Độ dốc theo bán kính: bán kính càng nhỏ càng dốc — mép trong dốc nhất
            double Slope(double rr) => Math.Abs(rise) / (2 * Math.PI * rr) * 100;
            // With rise 3.3 m, R1 4, R2 8 and 90-degree segments: each segment rises 825 mm. The
            // slope is about 8,75 % at the centreline radius of 6, 13,13 % at the inner edge and
            // 6,56 % at the outer edge. Width is 4000 mm, and one turn has a centreline length of
            // about 37,7 m.
            TxtInfo.Text = N(n) + " đoạn, mỗi đoạn " + F(Math.Abs(segDeg), 2) + " độ, lên "
                + F(rise * Math.Abs(segDeg) / 360 * 1000, 0) + " mm." + "\n"
                + "Tổng " + F(turns, 3) + " vòng, chênh cao " + F(rise * turns * 1000, 0) + " mm." + "\n"
                + "Dốc ở tim ram " + F(Slope(rm), 2) + " %, mép trong " + F(Slope(req.R1), 2)
                + " %, mép ngoài " + F(Slope(req.R2), 2) + " %." + "\n"
                + "Bề rộng ram " + F((req.R2 - req.R1) * 1000, 0) + " mm, dài tim ram "
                + F(rm * Math.Abs(req.SweepDeg) * Math.PI / 180, 2) + " m.";
            // The success message names the segment count and is shown in the normal status
            // colour.
            Status("Đặt " + N(n) + " " + _word + " dốc; sửa từng đoạn ở bảng Properties (cao độ đầu, cuối đường dốc).", false);
        }

        /// <summary>Số có dấu phân cách nghìn, theo kiểu Việt.</summary>
        private static string N(int n) => n.ToString("N0", Vn);

        private void Status(string s, bool bad)
        {
            TxtStatus.Text = s;
            // Errors show in fixed red; otherwise the theme's gray brush is used, falling back to
            // DimGray if the resource is not found.
            TxtStatus.Foreground = bad
                ? new SolidColorBrush(Color.FromRgb(198, 40, 40))
                : (Brush)(TryFindResource("BeltarixBrushGray") ?? Brushes.DimGray);
        }

        /// <summary>Vẽ mặt bằng xem trước: mỗi đoạn một màu nhạt, cạnh trong/ngoài,
        /// nhãn cao độ, mũi tên theo hướng đi lên và điểm tâm.</summary>
        private void Redraw()
        {
            // Skips drawing until the window is loaded and the canvas has width;
            // CnvPlan_SizeChanged calls it again once sized.
            if (!IsLoaded || CnvPlan.ActualWidth < 10) return;
            // Clearing first means invalid input leaves an empty canvas rather than a stale
            // preview.
            CnvPlan.Children.Clear();
            ElementEdit.RampReq req = Req(out _);
            if (req == null) return;
            double w = CnvPlan.ActualWidth, h = CnvPlan.ActualHeight;
            // The scale fits the outer diameter into the smaller canvas side less 20 px per edge.
            // For example, a 440×340 canvas with R2 = 8 gives k = 300/16 = 18.75 px per metre. The
            // ramp is always drawn at the canvas centre, whatever CX and CY are.
            double k = Math.Min(w - 40, h - 40) / (2 * req.R2);
            // Y is subtracted because screen Y grows downward, so positive angles turn
            // counter-clockwise on screen.
            Point P(double rr, double a) => new(
                w / 2 + rr * Math.Cos(a) * k, h / 2 - rr * Math.Sin(a) * k);
            (int n, double segDeg) = ElementEdit.RampSegments(req);
            // At most 360 segments are drawn.
            int show = Math.Min(n, 360);
            // Rise per segment in metres, used for the elevation labels.
            double dz = req.RisePerTurn * Math.Abs(segDeg) / 360;
            for (int i = 0; i < show; i++)
            {
                double a0 = (req.StartDeg + segDeg * i) * Math.PI / 180;
                double a1 = (req.StartDeg + segDeg * (i + 1)) * Math.PI / 180;
                var poly = new Polygon { Fill = (i % 2 == 0) ? FillA : FillB, Stroke = Ink, StrokeThickness = 1, IsHitTestVisible = false };
                // Each sector is the outer arc, 25 points forward, then the inner arc, 25 points
                // back, closing a ring slice.
                for (int s = 0; s <= 24; s++) poly.Points.Add(P(req.R2, a0 + (a1 - a0) * s / 24));
                for (int s = 24; s >= 0; s--) poly.Points.Add(P(req.R1, a0 + (a1 - a0) * s / 24));
                CnvPlan.Children.Add(poly);
                // Only segments that start within the first turn are labelled, because later turns
                // overlap in plan. With 90-degree segments, i = 0 to 3 get labels and i = 4 (at
                // 360 degrees) does not.
                if (Math.Abs(segDeg * i) < 360 - 1e-6)
                {
                    // 8.0 / k turns 8 pixels into metres, placing the label just outside the outer
                    // edge at the segment's start angle.
                    Point t = P(req.R2 + 8.0 / k, a0);
                    // Elevation is shown in millimetres, with a leading + when it is zero or
                    // above.
                    var lbl = new TextBlock { Text = (req.Z0 + dz * i >= 0 ? "+" : "") + F((req.Z0 + dz * i) * 1000, 0), FontSize = 11, Foreground = Ink, IsHitTestVisible = false };
                    Canvas.SetLeft(lbl, t.X - 14); Canvas.SetTop(lbl, t.Y - 8);
                    CnvPlan.Children.Add(lbl);
                }
            }
            // Mũi tên đầu → cuối theo hướng đi lên ram
            {
                double r = (req.R1 + req.R2) / 2;
                double aFrom = req.StartDeg * Math.PI / 180;
                // The arrow sweep is capped at 359 degrees so a whole turn does not end on its
                // start point; Math.Sign keeps the direction of travel.
                double aTo = (req.StartDeg + Math.Sign(req.SweepDeg) * Math.Min(Math.Abs(req.SweepDeg), 359.0)) * Math.PI / 180;
                const int steps = 96;
                var path = new Polyline { Stroke = Arrow, StrokeThickness = 2, IsHitTestVisible = false };
                for (int i = 0; i <= steps; i++)
                    path.Points.Add(P(r, aFrom + (aTo - aFrom) * i / steps));
                CnvPlan.Children.Add(path);
                // The last two polyline points give the end tangent, which orients the arrowhead.
                Point last = path.Points[path.Points.Count - 1];
                Point prev = path.Points[path.Points.Count - 2];
                double vx = last.X - prev.X, vy = last.Y - prev.Y;
                double l = Math.Sqrt(vx * vx + vy * vy);
                // Guards against a zero-length final step, which would divide by zero.
                if (l > 1e-9)
                {
                    vx /= l; vy /= l;
                    var head = new Polygon { Fill = Arrow, IsHitTestVisible = false };
                    head.Points.Add(last);
                    // The head's base corners sit 12 px back along the tangent and 5 px to each
                    // side of it.
                    head.Points.Add(new Point(last.X - 12 * vx + 5 * vy, last.Y - 12 * vy - 5 * vx));
                    head.Points.Add(new Point(last.X - 12 * vx - 5 * vy, last.Y - 12 * vy + 5 * vx));
                    CnvPlan.Children.Add(head);
                }
                // Tâm
                var cross = new Ellipse { Width = 6, Height = 6, Fill = Ink, IsHitTestVisible = false };
                // The dot marks the ramp centre at the middle of the canvas.
                Canvas.SetLeft(cross, w / 2 - 3);
                Canvas.SetTop(cross, h / 2 - 3);
                CnvPlan.Children.Add(cross);
            }
        }

        // ---------------- Sự kiện ----------------

        private void Any_Changed(object sender, RoutedEventArgs e)
        {
            // Change events raised while filling or before load are ignored.
            if (_filling || !IsLoaded) return;
            Redraw();
            Refresh();
        }

        /// <summary>Đổi họ: nạp lại ô loại.</summary>
        private void CbFam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling) return;
            // null keeps no previous type, so the new family's default type or its first type is
            // selected.
            FillTypes(null);
            Any_Changed(sender, e);
        }

        private void CnvPlan_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the preview depends on size, so the summary is not refreshed here.
            Redraw();
        }

        /// <summary>Đặt các đoạn ram; lỗi thì báo ở dòng trạng thái.</summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            ElementEdit.RampReq req = Req(out string err);
            // Inputs are validated again because Enter can reach here directly.
            if (req == null) { Status(err ?? "Số liệu chưa đúng.", true); return; }
            ElementEdit.Result res = ElementEdit.PlaceRamp(req);
            // A placement error keeps the dialog open and nothing is remembered.
            if (res.Error != null) { Status(res.Error, true); return; }
            Remember();
            _report = res.Report;
            // Setting DialogResult closes the window opened by ShowDialog in ShowFor.
            DialogResult = true;
        }

        /// <summary>Hủy, vẫn nhớ thông số đã nhập để lần sau.</summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are remembered even when invalid, so they return as typed.
            Remember();
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape goes through the cancel path, so inputs are still remembered.
            if (e.Key == Key.Escape) { BtnCancel_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
            // Enter inside a ComboBox is left unhandled for the combo itself. Elsewhere it is
            // consumed, and it places the ramp only when OK is enabled.
            if (e.Key == Key.Enter && !(Keyboard.FocusedElement is ComboBox))
            {
                if (BtnOk.IsEnabled) BtnOk_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }
}
