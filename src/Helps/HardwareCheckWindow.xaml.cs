/*
 * Shows one window with the shared hardware profile from HardwareCheckService, a table of how many
 * 3D frames each model size may open on each machine tier, an estimate for the open project, and
 * an editor for the ViewerCapacity settings. ShowFor allows at most one instance at a time through
 * the static _open field. The constructor subscribes to the service's Updated and Progress events
 * and removes them on close. Each Updated event re-runs Fill, which rebuilds the score scale,
 * device rows and table, and then FillProjectAsync. Saving writes the form into the shared
 * ViewerCapacity.Config object, stores it, and loads it back into the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalvoFen.Services.Hardware;

namespace GalvoFen.Helps
{
    /// <summary>
    /// Bảng kiểm tra phần cứng chi tiết (đọc profile chung của HardwareCheckService).
    /// </summary>
    public partial class HardwareCheckWindow
    {
        // Định dạng số theo vi-VN, lấy một lần.
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// Set in ShowFor after the window is created and cleared by its Closed handler, so a
        /// non-null value always means a window is currently open.
        /// </summary>
        private static HardwareCheckWindow _open;   // để đánh thức đúng khi gọi lại
        /// <summary>
        /// Replaced on every Run; the Closed handler cancels it so a check still in progress
        /// receives the cancellation.
        /// </summary>
        private CancellationTokenSource _cts;

        // Thêm một ô chữ vào bảng ước tính số khung.
        private void AddCell(int r, int cc, string text, bool bold = false, bool left = false)
        {
            // Cells go straight into TableHost at row r and column cc; FillTable clears TableHost
            // first, so repeated calls never stack old cells.
            var t = new TextBlock
            {
                Text = text,
                Style = (Style)FindResource("HwCell"),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
            // Left-aligned cells, used for the size labels in column 0, get a 10 px indent so they
            // do not touch the grid edge.
            if (left) { t.HorizontalAlignment = HorizontalAlignment.Left; t.Margin = new Thickness(10, 0, 0, 0); }
            Grid.SetRow(t, r); Grid.SetColumn(t, cc);
            TableHost.Children.Add(t);
        }

        /// <summary>Mở (hoặc đẩy lên đầu) cửa sổ. autoRun=true thì kiểm tra ngay nếu chưa chấm điểm.</summary>
        public static void ShowFor(Window owner, bool autoRun = false)
        {
            // A second call while a window is open only restores and focuses it, and ignores
            // autoRun.
            if (_open != null)
            {
                try
                {
                    if (_open.WindowState == WindowState.Minimized)
                        _open.WindowState = WindowState.Normal;
                    _open.Activate();
                }
                catch { }
                return;                               // đã mở: không tạo trùng
            }

            var win = new HardwareCheckWindow();
            try
            {
                // The owner is taken only if it is already loaded; any exception leaves Owner
                // null, and the window then centres on the screen.
                if (owner != null && owner.IsLoaded) win.Owner = owner;
            }
            catch { }
            if (win.Owner == null)
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _open = win;
            // Clearing the field on close lets the next ShowFor create a fresh window.
            win.Closed += (_, _) => _open = null;
            win.Show();

            // Runs only after Show, so the controls exist. It is skipped when the current profile
            // already has benchmark scores.
            if (autoRun && !HardwareCheckService.Instance.Current.Benchmarked)
                win.Run();
        }

        public HardwareCheckWindow()
        {
            InitializeComponent();

            var svc = HardwareCheckService.Instance;
            // The service outlives this window; the handlers are detached in Closed so the service
            // keeps no reference to a closed window.
            svc.Updated += OnUpdated;
            svc.Progress += OnProgress;
            Closed += (_, _) =>
            {
                svc.Updated -= OnUpdated;
                svc.Progress -= OnProgress;
                try { _cts?.Cancel(); } catch { }
            };

            Loaded += async (_, _) =>
            {
                Fill(svc.Current);                      // hiện ngay dù chưa chấm
                LoadSettings();                         // nạp thiết lập hiện hành
                // A check started elsewhere may still be running when the window opens, so the
                // button is disabled until OnUpdated re-enables it.
                if (svc.IsRunning)
                {
                    BtnRun.IsEnabled = false;
                    TxtStatus.Text = "Đang kiểm tra...";
                }
                await FillProjectAsync();               // ước tính theo dự án đang mở
            };
        }

        // ---- cập nhật giao diện ----

        private void OnUpdated(HardwareProfile p) =>
            Dispatcher.BeginInvoke(async () =>
            {
                // The event may be raised from any thread, so all UI work is posted to this
                // window's dispatcher.
                Fill(p);
                BtnRun.IsEnabled = true;
                await FillProjectAsync();               // sau khi chấm xong, đã biết điểm GPU
            });

        private void OnProgress(string s) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Empty progress messages are ignored so the last status text stays visible.
                if (!string.IsNullOrEmpty(s)) TxtStatus.Text = s;
            });

        private void Fill(HardwareProfile p)
        {
            // The same cut points (MediumFrom, StrongFrom) decide the scale zones here and the bar
            // colours in PointColor.
            ViewerCapacityConfig cap = ViewerCapacity.Config;   // điểm cắt mức đẹp/vừa/nhẹ

            // ----- tổng điểm và mức lựa chọn -----
            TxtPoints.Text = p.TotalPoints.ToString(Vn);
            TxtTier.Text = "Máy " + HardwareProfile.TierName(p.Tier).ToLowerInvariant();
            TierBadge.Background = new SolidColorBrush(
                p.Tier == HardwareTier.Strong ? Color.FromRgb(46, 125, 50) :
                p.Tier == HardwareTier.Medium ? Color.FromRgb(199, 138, 0) :
                                                Color.FromRgb(198, 80, 43));
            TxtTierDesc.Text =
                p.Tier == HardwareTier.Strong ? "Mở nhiều mặt bằng, mặt cắt cùng lúc mượt, kể cả mô hình vừa." :
                p.Tier == HardwareTier.Medium ? "Làm việc tốt với mô hình nhỏ và vừa; mô hình lớn nên mở ít khung." :
                                                "Nên làm từng khung một; mô hình lớn có thể chậm khi xoay, cắt.";
            TxtNote.Text = p.TierNote ?? "";
            TxtNote.Visibility = string.IsNullOrEmpty(p.TierNote) ? Visibility.Collapsed : Visibility.Visible;

            // ----- thang điểm, tách vùng đúng tỉ lệ mức -----
            ColWeak.Width = new GridLength(cap.MediumFrom, GridUnitType.Star);
            // Star widths split the scale in proportion to the cut points. With MediumFrom 40 and
            // StrongFrom 70 the zones are 40:30:30 of a 0 to 100 scale; Math.Max keeps every zone
            // at least one star wide.
            ColMed.Width = new GridLength(Math.Max(1, cap.StrongFrom - cap.MediumFrom), GridUnitType.Star);
            ColStrong.Width = new GridLength(Math.Max(1, 100 - cap.StrongFrom), GridUnitType.Star);
            // Posted at Loaded priority so ActualWidth reflects the new column layout before the
            // marker is placed.
            Dispatcher.BeginInvoke(() =>
            {
                double w = ScaleHost.ActualWidth;
                // Points map linearly onto the scale width, shifted 6 px left. For width 300 and
                // 50 points the left edge is 50/100*300-6 = 144; the clamp keeps the marker
                // between -6 and width-6.
                Canvas.SetLeft(Marker, Math.Clamp(p.TotalPoints / 100.0 * w - 6, -6, Math.Max(0, w - 6)));
            }, System.Windows.Threading.DispatcherPriority.Loaded);

            // ----- THIẾT BỊ: đầy đủ thông số -----
            RowsHost.Children.Clear();

            // Clock speed is added only when it was read (above 0). Scores are added only when a
            // multi-thread score exists; a missing single-thread score is shown as 0.
            string cpuSub = $"{p.PhysicalCores} nhân, {p.LogicalCores} luồng" +
                            (p.CpuMHz > 0 ? ", " + p.CpuMHz.ToString("N0", Vn) + " MHz" : "");
            if (p.CpuMultiScore != null)
                cpuSub += "   |   điểm 1 luồng " + p.CpuSingleScore.GetValueOrDefault().ToString("N0", Vn) +
                          ", nhiều luồng " + p.CpuMultiScore.Value.ToString("N0", Vn);
            AddRow("CPU", Empty(p.CpuName), cpuSub, p.CpuPoints);

            AddRow("RAM",
                p.RamGB > 0 ? p.RamGB.ToString("0.#", Vn) + " GB" : "Không đọc được",
                p.RamFreeGB > 0 ? "Còn trống " + p.RamFreeGB.ToString("0.0", Vn) + " GB lúc kiểm tra" : "",
                p.RamPoints);

            // Rows below that depend on best treat null as unreadable, such as the name, or as
            // "-", such as the memory.
            GpuAdapterInfo best = p.BestGpu;
            string gpuName = best?.Name ?? "Không đọc được";
            string gpuSub;
            // Priority for the sub-line: measured triangle throughput, then the service's bench
            // note, then a message that depends on whether a benchmark was run.
            if (p.GpuMTrisPerSec != null)
                gpuSub = "Vẽ được " + p.GpuMTrisPerSec.Value.ToString("N0", Vn) + " triệu tam giác mỗi giây (Full HD)";
            else
                gpuSub = string.IsNullOrEmpty(p.GpuBenchNote)
                    ? (p.Benchmarked ? "Chưa đo được tốc độ vẽ" : "Chưa chấm điểm tốc độ vẽ")
                    : p.GpuBenchNote;
            if (!string.IsNullOrEmpty(p.WebGlRenderer))
                gpuSub += "\nTrình xem 3D đang dùng: " + ShortRenderer(p.WebGlRenderer);
            // Lists the remaining hardware adapters; software adapters and the best one are left
            // out.
            var others = p.Gpus.Where(x => x != best && !x.IsSoftware).Select(x => x.Name).ToList();
            if (others.Count > 0) gpuSub += "\nCard khác: " + string.Join(", ", others);
            AddRow("Card đồ họa", gpuName, gpuSub, p.GpuPoints);

            // Dedicated memory is converted from MB to GB, for example 4096 MB gives "4".
            // Integrated cards show the shared limit on the sub-line instead.
            string vram = best == null ? "-" :
                          best.IsIntegrated ? "Dùng chung RAM (card tích hợp)" :
                          (best.DedicatedMB / 1024.0).ToString("0.#", Vn) + " GB";
            AddRow("Bộ nhớ card", vram,
                   best != null && best.IsIntegrated && best.SharedMB > 0
                       ? "Tối đa " + (best.SharedMB / 1024.0).ToString("0.#", Vn) + " GB lấy từ RAM"
                       : "", p.VramPoints);

            // Passing null points omits the score bar. last suppresses the separator after the
            // final row.
            AddRow("Màn hình",
                   p.ScreenWidth > 0 ? $"{p.ScreenWidth} x {p.ScreenHeight}" : "-",
                   p.ScreenCount <= 1 ? "1 màn hình" : p.ScreenCount + " màn hình",
                   null, last: true);

            // ----- ước tính số khung theo mức máy -----
            FillTable(p.Tier);

            // Only a benchmarked profile has a meaningful check time; otherwise the text asks the
            // user to run the check.
            TxtStatus.Text = p.Benchmarked
                ? "Kiểm tra lúc " + p.CheckedAt.ToString("HH:mm dd/MM/yyyy", Vn) + ". Tự kiểm tra lại khi đổi phần cứng."
                : "Mới đọc thông số, chưa chấm điểm tốc độ. Bấm Kiểm tra lại (khoảng 5 giây).";
        }

        /// <summary>
        /// Null, empty and whitespace-only values all show the same "unreadable" text.
        /// </summary>
        private static string Empty(string s) => string.IsNullOrWhiteSpace(s) ? "Không đọc được" : s;

        /// <summary>Gọn tên trình xem 3D: bỏ phần bao bọc ANGLE(...), bỏ thông tin driver sau Direct3D.</summary>
        private static string ShortRenderer(string r)
        {
            // Example: "ANGLE (Vendor, Device Direct3D11 vs_5_0, D3D11)" keeps the second comma
            // field, "Device Direct3D11 vs_5_0", and the cut loop then trims it to "Device".
            // Strings without the wrapper go straight to the cut loop.
            string s = r;
            if (s.StartsWith("ANGLE (", StringComparison.Ordinal) && s.EndsWith(")"))
            {
                // Drops the 7-character "ANGLE (" prefix and the closing parenthesis.
                string core = s.Substring(7, s.Length - 8);
                var parts = core.Split(',');
                if (parts.Length >= 2) s = parts[1].Trim();
            }
            foreach (var cut in new[] { " Direct3D", " (0x", " vs_", " OpenGL" })
            {
                int i = s.IndexOf(cut, StringComparison.Ordinal);
                // Each marker cuts the string at its first occurrence. Requiring i > 0 means a
                // marker at the very start never empties the name.
                if (i > 0) s = s.Substring(0, i);
            }
            return s.Trim();
        }

        /// <summary>Một dòng thông số, có thanh điểm nếu truyền points.</summary>
        private void AddRow(string label, string value, string sub, int? points, bool last = false)
        {
            // Four columns: a 104 px label, the value and sub-text taking the remaining width, a
            // 110 px score bar, and a 34 px number.
            var g = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

            var lab = new TextBlock
            {
                Text = label,
                Style = (Style)FindResource("HwLabel"),
                VerticalAlignment = VerticalAlignment.Top
            };
            g.Children.Add(lab);

            var stack = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            stack.Children.Add(new TextBlock
            {
                Text = value,
                Style = (Style)FindResource("HwValue"),
                FontWeight = FontWeights.SemiBold,
                ToolTip = value
            });
            if (!string.IsNullOrEmpty(sub))
                stack.Children.Add(new TextBlock
                {
                    Text = sub,
                    Style = (Style)FindResource("HwSubText"),
                    TextWrapping = TextWrapping.Wrap
                });
            Grid.SetColumn(stack, 1);
            g.Children.Add(stack);

            if (points != null)
            {
                int pt = points.Value;
                var track = new Border
                {
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Background = (Brush)FindResource("HwTrack"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                var fill = new Border
                {
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(PointColor(pt))
                };
                track.Child = fill;
                // Rộng theo tỉ lệ điểm so với chính thanh đó.
                track.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * pt / 100.0);
                Grid.SetColumn(track, 2);
                g.Children.Add(track);

                var num = new TextBlock
                {
                    Text = pt.ToString(Vn),
                    Style = (Style)FindResource("HwLabel"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(num, 3);
                g.Children.Add(num);
            }

            RowsHost.Children.Add(g);
            // Separators go only between rows, so the caller marks the final row with last.
            if (!last)
                RowsHost.Children.Add(new Border
                {
                    Height = 1,
                    Background = (Brush)FindResource("HwLine")
                });
        }

        private static Color PointColor(int pt)
        {
            ViewerCapacityConfig c = ViewerCapacity.Config;
            // Thresholds are inclusive. With StrongFrom 70, exactly 70 points is green.
            return pt >= c.StrongFrom ? Color.FromRgb(67, 160, 71)     // xanh: mạnh
                 : pt >= c.MediumFrom ? Color.FromRgb(240, 180, 41)     // vàng: trung bình
                 : Color.FromRgb(226, 114, 62);                         // cam: yếu
        }

        // ---- bảng ước tính số khung: hàng là cỡ mô hình, cột là mức máy ----

        private void FillTable(HardwareTier tier)
        {
            // The band is added before the cells, so as an earlier Grid child it is drawn behind
            // the text.
            ViewerCapacityConfig cap = ViewerCapacity.Config;
            TableHost.Children.Clear();

            // Tô nhạt phần cột mức máy đang dùng, dán vào cột vừa dựng, kéo
            // cả bốn hàng. Vừa bắt mắt vừa không che chữ.
            var band = new SolidColorBrush(Color.FromRgb(0xE3, 0xF0, 0xFB));
            // Assumes the tier's integer value is 0, 1 or 2, matching the weak, medium and strong
            // columns 1 to 3; column 0 holds the size labels.
            int bandCol = 1 + (int)tier;
            var cellBand = new Border
            {
                Background = band
            };
            Grid.SetColumn(cellBand, bandCol);
            // Spans all four rows, including the header, so the whole column of the current tier
            // is tinted.
            Grid.SetRowSpan(cellBand, 4);
            TableHost.Children.Add(cellBand);

            // Tiêu đề
            AddCell(0, 0, "Cỡ mô hình (cấu kiện)", bold: true, left: true);
            AddCell(0, 1, "Máy yếu", bold: true);
            AddCell(0, 2, "Trung bình", bold: true);
            AddCell(0, 3, "Máy mạnh", bold: true);

            // Bên trái vẫn nói rõ cận trên cố định cho mỗi mức kích thước.
            AddCell(1, 0, "Nhỏ: dưới " + cap.SmallMax.ToString("N0", Vn), left: true);
            // The labels show the configured bounds as-is; the exact boundary rule lies in
            // ViewerCapacity.SizeOf and is not checked here.
            AddCell(2, 0, "Vừa: " + cap.SmallMax.ToString("N0", Vn) + " tới " + cap.LargeMin.ToString("N0", Vn), left: true);
            AddCell(3, 0, "Lớn: từ " + cap.LargeMin.ToString("N0", Vn), left: true);

            // Bốn ô mỗi hàng. Ô máy đang dùng đậm lên, nền tô chung.
            for (int tierIdx = 0; tierIdx < 3; tierIdx++)   // 0 yếu, 1 vừa, 2 mạnh
            {
                // Each config array is indexed by tier 0 to 2, and the cell for the current tier
                // is bold.
                AddCell(1, 1 + tierIdx, Views(cap.Small[tierIdx]), bold: tierIdx == (int)tier);
                AddCell(2, 1 + tierIdx, Views(cap.Medium[tierIdx]), bold: tierIdx == (int)tier);
                AddCell(3, 1 + tierIdx, Views(cap.Large[tierIdx]), bold: tierIdx == (int)tier);
            }

            // Đường kẻ ngang, kéo cả bốn cột cho gọn.
            for (int r = 1; r < 4; r++)
            {
                // Aligned to the top of rows 1 to 3, so each line sits above a data row, under the
                // header and between size rows.
                var line = new Border
                {
                    Height = 1,
                    Background = (Brush)FindResource("HwLine"),
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetRow(line, r);
                Grid.SetColumnSpan(line, 4);
                TableHost.Children.Add(line);
            }
        }

        /// <summary>
        /// Any count of 1 or less, including 0 or negative, shows as a single shared frame.
        /// </summary>
        private static string Views(int n) => n > 1 ? n + " khung" : "1 (dùng chung)";

        /// <summary>
        /// Phần ứng với dự án đang mở: một dòng ước tính số khung ngay tại đây,
        /// lấy số cấu kiện thật, số khung đang mở, RAM.
        /// </summary>
        private async Task FillProjectAsync()
        {
            // Called on load, after each profile update and after saving settings. Any failure
            // clears the project line rather than showing an error.
            try
            {
                int n = await GalvoFen.Plan.LiveViewService.PrimaryElementCountAsync();
                HardwareProfile hp = HardwareCheckService.Instance.Current;
                if (n <= 0) { TxtProject.Text = "Dự án đang mở chưa có mô hình."; return; }

                ModelSizeClass size = ViewerCapacity.SizeOf(n);
                // max is the frame limit for this element count on the current tier; 1 or less
                // means the plans share one 3D frame.
                int max = ViewerCapacity.MaxViews(n, hp.Tier);
                int live = GalvoFen.Plan.LiveViewService.LiveCount;

                TxtProject.Text =
                    $"Dự án đang mở: {n.ToString("N0", Vn)} cấu kiện " +
                    $"(mô hình {ViewerCapacity.SizeName(size)}), " +
                    $"máy {HardwareProfile.TierName(hp.Tier).ToLowerInvariant()}: " +
                    (max <= 1 ? "các mặt bằng dùng chung khung 3D."
                              : $"mở được tối đa {max} khung riêng, đang mở {live + 1}.");

                // Thêm dòng báo cáo RAM.
                string mem = await GalvoFen.Plan.LiveViewService.MemoryReportAsync();
                // The RAM line is added only when the report is not empty.
                if (!string.IsNullOrEmpty(mem))
                    TxtProject.Text += "\nRAM: " + mem + ".";
            }
            catch { TxtProject.Text = ""; }
        }

        // ---- nút ----

        private void BtnRun_Click(object sender, RoutedEventArgs e) => Run();

        /// <summary>
        /// async void because it starts from a click or ShowFor. The IsRunning guard stops a second
        /// check while one is running.
        /// </summary>
        private async void Run()
        {
            if (HardwareCheckService.Instance.IsRunning) return;
            BtnRun.IsEnabled = false;
            TxtStatus.Text = "Đang kiểm tra...";
            // A new source per run, so a check after a cancelled one gets an uncancelled token.
            _cts = new CancellationTokenSource();
            try
            {
                // Chạy nền và trả kết quả ở đây đều có. OnUpdated còn bắt vì có thể kích hoạt từ nơi khác.
                await HardwareCheckService.Instance.RunAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation when the window closes, ends up as the
                // status text.
                TxtStatus.Text = "Kiểm tra lỗi: " + ex.Message;
            }
            finally
            {
                // Skipped after the window has closed and unloaded; OnUpdated also re-enables the
                // button.
                if (IsLoaded) BtnRun.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ---- thiết lập ----

        private void LoadSettings()
        {
            // The threshold boxes use invariant culture, with no thousands separators, so Int
            // reads them back as the same number.
            ViewerCapacityConfig c = ViewerCapacity.Config;
            TbSmall.Text = c.SmallMax.ToString(CultureInfo.InvariantCulture);
            TbLarge.Text = c.LargeMin.ToString(CultureInfo.InvariantCulture);
            S0.Text = c.Small[0].ToString();
            S1.Text = c.Small[1].ToString();
            S2.Text = c.Small[2].ToString();
            M0.Text = c.Medium[0].ToString();
            M1.Text = c.Medium[1].ToString();
            M2.Text = c.Medium[2].ToString();
            L0.Text = c.Large[0].ToString();
            L1.Text = c.Large[1].ToString();
            L2.Text = c.Large[2].ToString();
            CkLive.IsChecked = c.LiveViewsEnabled;
            CkAutoClose.IsChecked = c.AutoCloseOldest;
            CkSleep.IsChecked = c.SleepEnabled;
            TbKeep.Text = c.KeepRecent.ToString(CultureInfo.InvariantCulture);
            // Seconds are shown as whole minutes, at least 1; for example, 90 seconds rounds to 2.
            TbSleepMin.Text = Math.Max(1, (int)Math.Round(c.SleepAfterSec / 60.0))
                .ToString(CultureInfo.InvariantCulture);

            // Items are set only on the first load; later calls only change the selection.
            if (CbSpare.ItemsSource == null)
                CbSpare.ItemsSource = new[] { "Không giữ", "1 khung", "2 khung" };
            CbSpare.SelectedIndex = Math.Clamp(c.SpareFrames, 0, 2);
            CkDiscrete.IsChecked = c.PreferDiscreteGpu;
            // Chọn mức hiệu ứng, kèm dòng mô tả.
            if (CbPerf.ItemsSource == null)
                CbPerf.ItemsSource = ViewerPerf.Levels.Select(x => x.Item2).ToList();
            // Levels rows are used as (key, label, description). A stored level that matches no
            // key after Normalize falls back to the first row.
            int pi = Array.FindIndex(ViewerPerf.Levels, x => x.Item1 == ViewerPerf.Normalize(c.PerfLevel));
            CbPerf.SelectedIndex = pi < 0 ? 0 : pi;
            // Called directly as well, because reloading an unchanged index raises no
            // SelectionChanged.
            ShowPerfNote();
            TxtSaved.Text = "";
        }

        /// <summary>
        /// Dòng mô tả bên dưới chọn mức. Với mức Tự động, nêu mức áp dụng theo hạng máy.
        /// </summary>
        private void ShowPerfNote()
        {
            // Guards against the -1 index a ComboBox has with no selection.
            int i = CbPerf.SelectedIndex;
            if (i < 0 || i >= ViewerPerf.Levels.Length) { TxtPerf.Text = ""; return; }
            var row = ViewerPerf.Levels[i];
            string text = row.Item3;
            // For the "auto" key, the description is replaced by the level picked for the current
            // tier, so it changes after a new check.
            if (row.Item1 == "auto")
            {
                HardwareTier t = HardwareCheckService.Instance.Current.Tier;
                text = "Máy này hạng " + HardwareProfile.TierName(t) + ": " +
                       (t == HardwareTier.Strong ? "Đẹp nhất"
                      : t == HardwareTier.Weak ? "Nhẹ"
                      : "Cân bằng") + ".";
            }
            TxtPerf.Text = text;
        }

        private void CbPerf_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowPerfNote();

        /// <summary>
        /// Every non-digit is removed before parsing, so "12.345" reads as 12345 and "-5" as 5.
        /// Empty input, no digits, or too many digits for an int return def.
        /// </summary>
        private static int Int(TextBox tb, int def) =>
            int.TryParse(new string((tb.Text ?? "").Where(char.IsDigit).ToArray()), out int v) ? v : def;

        /// <summary>
        /// Changes the shared config object in place, so every reader sees the new values even
        /// before Save writes them out.
        /// </summary>
        private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            ViewerCapacityConfig c = ViewerCapacity.Config;
            c.SmallMax = Int(TbSmall, c.SmallMax);
            c.LargeMin = Int(TbLarge, c.LargeMin);
            c.Small = new[] { Int(S0, c.Small[0]), Int(S1, c.Small[1]), Int(S2, c.Small[2]) };
            c.Medium = new[] { Int(M0, c.Medium[0]), Int(M1, c.Medium[1]), Int(M2, c.Medium[2]) };
            c.Large = new[] { Int(L0, c.Large[0]), Int(L1, c.Large[1]), Int(L2, c.Large[2]) };
            c.LiveViewsEnabled = CkLive.IsChecked == true;
            c.AutoCloseOldest = CkAutoClose.IsChecked == true;
            c.SleepEnabled = CkSleep.IsChecked == true;
            // Minutes on the next statement fall back to the current value, clamped to 1 to 60 and
            // stored as seconds: "90" becomes 3600, and an empty box with 300 stored stays 300.
            c.KeepRecent = Int(TbKeep, c.KeepRecent);
            // Phút, ô trống hoặc chữ thì giữ giá trị cũ, giới hạn 1 đến 60 phút.
            c.SleepAfterSec = Math.Clamp(Int(TbSleepMin, Math.Max(1, c.SleepAfterSec / 60)), 1, 60) * 60;
            // With no selection, the previous spare-frame count is kept.
            if (CbSpare.SelectedIndex >= 0) c.SpareFrames = CbSpare.SelectedIndex;
            c.PreferDiscreteGpu = CkDiscrete.IsChecked == true;
            int pi = CbPerf.SelectedIndex;
            if (pi >= 0 && pi < ViewerPerf.Levels.Length) c.PerfLevel = ViewerPerf.Levels[pi].Item1;

            ViewerCapacity.Save(c);
            ViewerPerf.RaiseChanged();
            // Reloading shows the values as stored, for example with stray characters removed, and
            // clears TxtSaved before it is set.
            LoadSettings();
            TxtSaved.Text = "Đã lưu.";
            FillTable(HardwareCheckService.Instance.Current.Tier);
            await FillProjectAsync();
            // Runs last, after the config is stored and the window has refreshed.
            GalvoFen.Plan.LiveViewService.OnCapacityChanged();   // áp dụng tức thì
        }

        private void BtnDefaults_Click(object sender, RoutedEventArgs e)
        {
            // A fresh instance supplies the default values, which are copied field by field into
            // the live config.
            var d = new ViewerCapacityConfig();          // mặc định đã hiệu chỉnh
            ViewerCapacityConfig c = ViewerCapacity.Config;
            c.SmallMax = d.SmallMax; c.LargeMin = d.LargeMin;
            c.Small = d.Small; c.Medium = d.Medium; c.Large = d.Large;
            c.LiveViewsEnabled = d.LiveViewsEnabled;
            c.PreferDiscreteGpu = d.PreferDiscreteGpu;
            c.AutoCloseOldest = d.AutoCloseOldest;
            c.SleepEnabled = d.SleepEnabled;
            c.KeepRecent = d.KeepRecent;
            c.SleepAfterSec = d.SleepAfterSec;
            c.SpareFrames = d.SpareFrames;
            // This value has no control on the form, but it is still reset here.
            c.HiddenLowMemSec = d.HiddenLowMemSec;
            c.PerfLevel = d.PerfLevel;
            // The controls are filled from the defaults before Reload, so they show the defaults,
            // and pressing Save writes those box values back.
            LoadSettings();
            TxtSaved.Text = "Bấm Lưu thiết lập để áp dụng.";
            ViewerCapacity.Reload();                     // chỉ lưu khi bấm Lưu
        }
    }
}
