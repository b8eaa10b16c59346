/*
 * Shows a dialog where the user edits the PDF page header (three columns of two lines), the footer
 * (three cells), the split of widths between those columns and an optional background logo, with a
 * live mock page beside the inputs. The constructor builds one of two mock bodies: a sample
 * estimate table, or a Gantt-style schedule that also has a title block and a legend band. It then
 * wires change handlers and loads the initial settings, so every edit refreshes the mock. Two
 * flags stop handlers from running while code itself writes to controls. `_suspendPreview` covers
 * bulk loads, and `_suspendRatioSync` covers programmatic slider moves. On OK the controls are
 * read back into a new `PdfExportSettings` exposed through `Result`.
 */
using Microsoft.Win32;
using MessageResult = GalvoFen.MessageResult;
using MessageInfo = GalvoFen.MessageInfo;
using MessageButtons = GalvoFen.MessageButtons;
using GalvoFen.Models;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

#nullable disable
namespace GalvoFen.Estimate
{
  /// <summary>
  /// Hộp thoại cấu hình đầu trang / cuối trang / logo nền khi xuất PDF.
  /// </summary>
  public partial class PdfExportSettingsDialog : Window
  {
    /// <summary>
    /// While true, the text, logo and opacity preview handlers return early. LoadFromSettings sets
    /// it around its bulk writes so the preview is refreshed once at the end rather than once per
    /// control.
    /// </summary>
    private bool _suspendPreview;
    /// <summary>
    /// While true, the two ratio-slider handlers return early. This stops code-driven slider writes
    /// from re-entering the gap check or rewriting the preview column widths.
    /// </summary>
    private bool _suspendRatioSync;
    // Xem trước mẫu tiến độ (Gantt) và dải chú thích (logo + mã màu + ghi chú).
    private TextBlock _pvSchedTitle;
    private TextBlock _pvSchedSubtitle;
    private Image _pvSchedLeftLogo;
    private Image _pvSchedRightLogo;
    /// <summary>
    /// The legend band is built once and then moved between two parents by
    /// UpdateSchedulePreviewLegend. It stays null in estimate mode, and that null makes the legend
    /// update a no-op.
    /// </summary>
    private Border _pvLegendBand;
    private Image _pvLegendLogo;
    private TextBlock _pvLegendNotes;
    private Border _pvLegendNotesCell;
    /// <summary>
    /// This is the grid two levels above PvScheduleMock; its row 2 is where the legend is placed in
    /// page-footer mode. It is null when that ancestor is not a Grid.
    /// </summary>
    private Grid _pvPaperGrid;
    private const double MinSpan = 8.0;

    /// <summary>
    /// Convenience overload that shows no extra options panel and uses the estimate-table preview.
    /// </summary>
    public PdfExportSettingsDialog(PdfExportSettings initial, string reportDisplayName)
      : this(initial, reportDisplayName, null, false)
    {
    }

    /// <summary>
    /// Starts as a default settings object and is replaced only by BtnOk_Click after validation
    /// passes. A cancelled or closed dialog therefore leaves callers with defaults, not the initial
    /// settings.
    /// </summary>
    public PdfExportSettings Result { get; private set; } = new PdfExportSettings();

    public PdfExportSettingsDialog(
      PdfExportSettings initial,
      string reportDisplayName,
      UIElement extraOptions,
      bool schedulePreview)
    {
      this.InitializeComponent();
      this.TbReportName.Text = "Báo cáo: " + reportDisplayName;
      // Optional caller-supplied controls are hosted in the dialog; the host stays as the XAML
      // left it when none is given.
      if (extraOptions != null)
      {
        this.ExtraOptionsHost.Content = (object) extraOptions;
        ((UIElement) this.ExtraOptionsHost).Visibility = Visibility.Visible;
      }
      // The mock body has to exist before the settings load, because the schedule title/legend
      // fields and the estimate rows are filled or sized by later calls.
      if (schedulePreview)
        this.SetupSchedulePreview();
      else
        this.BuildMockTableRows();
      // Handlers are hooked before loading. Loading relies on the suspend flags to keep them quiet
      // and then refreshes the previews explicitly.
      this.HookPreviewEvents();
      // A null initial value is treated as a fresh default settings object, so every later read of
      // `s` is non-null.
      this.LoadFromSettings(initial ?? new PdfExportSettings());
    }

    // Ở chế độ Tiến độ: giữ khung A4 NGANG — xuất theo đúng khổ ngang trong thiết lập
    // trang, chỉ đổi nội dung tiêu đề thành mẫu Gantt và bỏ bảng giả dự toán.
    private void SetupSchedulePreview()
    {
      PaperRoot.Width = 842.0;   // A4 ngang (297mm @72dpi)
      PaperRoot.Height = 595.0;
      TbPaperCaption.Text = "  •  Khổ ngang: cập nhật theo thiết lập";
      this.TbApplyToAllTitle.Text = "Dùng chung cho mọi báo cáo PDF";
      this.TbApplyToAllHint.Text = "Khi tick: các báo cáo Dự toán cũng dùng đầu trang, cuối trang và logo nền này.";
      PvBodyTitle.Visibility = Visibility.Collapsed;
      PvEstimateMock.Visibility = Visibility.Collapsed;
      this.PvScheduleMock.Visibility = Visibility.Visible;
      // Clears the schedule host so the mock is always built from scratch and never appended to
      // earlier content.
      this.PvScheduleMock.Children.Clear();

      // Tiêu đề + logo bên lề
      var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
      // Fixed 110-wide side columns hold the left and right logos, and the star column between
      // them takes the centred title and subtitle.
      head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
      head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
      _pvSchedLeftLogo = new Image { Height = 44, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
      _pvSchedRightLogo = new Image { Height = 44, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
      Grid.SetColumn(_pvSchedLeftLogo, 0);
      Grid.SetColumn(_pvSchedRightLogo, 2);
      var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      _pvSchedTitle = new TextBlock
      {
        FontFamily = new FontFamily("Arial"), FontSize = 15, FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
      };
      _pvSchedSubtitle = new TextBlock
      {
        FontFamily = new FontFamily("Arial"), FontSize = 9, FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0)
      };
      textStack.Children.Add(_pvSchedTitle);
      textStack.Children.Add(_pvSchedSubtitle);
      Grid.SetColumn(textStack, 1);
      head.Children.Add(_pvSchedLeftLogo);
      head.Children.Add(textStack);
      head.Children.Add(_pvSchedRightLogo);
      this.PvScheduleMock.Children.Add(head);

      // Mock Gantt: bảng công việc thu gọn + vùng vẽ biểu đồ
      var brushLine = new SolidColorBrush(Color.FromRgb(201, 209, 219));
      // The time axis has one equal-width cell per label. Each cell draws only a left border line,
      // so the month cells look divided by vertical rules.
      var axis = new UniformGrid { Rows = 1, Columns = 7 };
      foreach (string p in new[] { "T8", "T9", "T10", "T11", "T12", "T1", "T2" })
        axis.Children.Add(new Border
        {
          BorderBrush = brushLine, BorderThickness = new Thickness(1, 0, 0, 0),
          Child = new TextBlock
          {
            Text = p, FontFamily = new FontFamily("Arial"), FontSize = 6.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
          }
        });
      // The header row reuses the body-row builder, passing the axis as its chart cell so the
      // header and body columns line up.
      var ganttHeader = BuildScheduleRow(true, "STT", "Tên công việc", "Bắt đầu", "Kết thúc",
                              new SolidColorBrush(Color.FromRgb(232, 238, 247)), true, axis);
      this.PvScheduleMock.Children.Add(new Border
      {
        BorderBrush = brushLine, BorderThickness = new Thickness(1),
        Child = ganttHeader
      });

      // Dữ liệu mẫu: (tên, cấp, ngày bắt đầu, độ dài ngày, kiểu: 0 công tác, 1 nhóm, 2 mốc, găng)
      var sample = new (string name, int lvl, double startDay, double durDays, int kind, bool crit)[]
      {
        ("Công tác chuẩn bị", 0, 0, 40, 1, false),
        ("Lắp dựng rào tạm, nhà bảo vệ", 1, 0, 15, 0, false),
        ("Di dời hạ tầng hiện hữu", 1, 12, 20, 0, true),
        ("Ép cọc thử", 1, 30, 10, 0, true),
        ("Kết quả ép cọc thử", 1, 40, 0, 2, true),
        ("Phần ngầm", 0, 40, 100, 1, true),
        ("Ép cọc đại trà", 1, 40, 35, 0, true),
        ("Móng, đà kiềng", 1, 72, 45, 0, true),
        ("Phần thân", 0, 110, 95, 1, false),
        ("Bê tông cột, sàn tầng 1", 1, 110, 30, 0, false),
        ("Bê tông cột, sàn tầng 2", 1, 135, 30, 0, false),
        ("Hoàn thiện, bàn giao", 1, 160, 45, 0, false),
      };
      // Activity bars take their colour from the row index modulo 3, not from the group they sit
      // under.
      Color[] groupColors =
      {
        Color.FromRgb(76, 175, 80), Color.FromRgb(66, 165, 245), Color.FromRgb(171, 71, 188)
      };
      var critBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
      var summaryColor = Color.FromRgb(15, 72, 126);
      var groupBgBrush = new SolidColorBrush(Color.FromRgb(241, 244, 247));
      // Percent complete per sample row; index 0 lines up with the first sample entry. The modulo
      // lookup below keeps a longer sample list from indexing past the end.
      var progressPattern = new[] { 0.0, 100, 70, 40, 0, 0, 20, 0, 0, 0, 0, 0 };
      DateTime day0 = new DateTime(2026, 8, 4);   // khớp nhãn trục bắt đầu từ T8
      var ganttBody = new StackPanel();
      for (int i = 0; i < sample.Length; i++)
      {
        var t = sample[i];
        var canvas = new Canvas { Height = 13, ClipToBounds = true };
        // Day offsets are multiplied by a fixed factor to get the left position in the canvas. For
        // example, startDay 40 gives x ≈ 78.14.
        double x = t.startDay * 1.9534883720930232;
        // Kind 2 is a milestone, drawn as a diamond whose points are relative to its own origin
        // (±3.5). Placing it at (x, 6.5) centres it on the start day and vertically in the 13-high
        // canvas.
        if (t.kind == 2)
        {
          var diamond = new Polygon
          {
            Points = new PointCollection { new Point(0, -3.5), new Point(3.5, 0), new Point(0, 3.5), new Point(-3.5, 0) },
            Fill = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
            Stroke = t.crit ? critBrush : null, StrokeThickness = 0.8
          };
          Canvas.SetLeft(diamond, x);
          Canvas.SetTop(diamond, 13 / 2.0);
          canvas.Children.Add(diamond);
        }
        else
        {
          // Bars get a minimum width of 1.5 so a very short task still shows. For example, 40 days
          // scales to ≈ 78.14 wide.
          double w = Math.Max(1.5, t.durDays * 1.9534883720930232);
          // Kind 1 is a group summary: a thin translucent bar (alpha 102) with a filled cap
          // polygon at each end. The second cap sits at x + w − 2.4 so its right edge meets the
          // bar's end.
          if (t.kind == 1)
          {
            var barBg = new Border
            {
              Width = w, Height = 2.6,
              Background = new SolidColorBrush(Color.FromArgb(102, summaryColor.R, summaryColor.G, summaryColor.B)),
              BorderBrush = t.crit ? critBrush : null, BorderThickness = new Thickness(t.crit ? 0.6 : 0)
            };
            Canvas.SetLeft(barBg, x); Canvas.SetTop(barBg, 3.6);
            canvas.Children.Add(barBg);
            var cap1 = new Polygon
            {
              Points = new PointCollection { new Point(0, 0), new Point(2.4, 0), new Point(2.4, 2.6), new Point(0, 5) },
              Fill = new SolidColorBrush(summaryColor)
            };
            var cap2 = new Polygon
            {
              Points = new PointCollection { new Point(0, 0), new Point(2.4, 0), new Point(2.4, 5), new Point(0, 2.6) },
              Fill = new SolidColorBrush(summaryColor)
            };
            Canvas.SetLeft(cap1, x); Canvas.SetTop(cap1, 3.6);
            Canvas.SetLeft(cap2, x + w - 2.4); Canvas.SetTop(cap2, 3.6);
            canvas.Children.Add(cap1);
            canvas.Children.Add(cap2);
          }
          else
          {
            // A normal activity bar. Its fill is the row colour blended 70% toward white; for
            // example, R 76 becomes 76 + 179 × 0.7 = 201.3, stored as 201. Its border is the
            // colour scaled by 0.82, or the critical red when the task is critical.
            Color g = groupColors[i % groupColors.Length];
            var bar = new Border
            {
              Width = w, Height = 6, CornerRadius = new CornerRadius(1),
              Background = new SolidColorBrush(Color.FromRgb((byte)(g.R + (255 - g.R) * 0.7), (byte)(g.G + (255 - g.G) * 0.7), (byte)(g.B + (255 - g.B) * 0.7))),
              BorderBrush = t.crit ? critBrush : new SolidColorBrush(Color.FromRgb((byte)(g.R * 0.82), (byte)(g.G * 0.82), (byte)(g.B * 0.82))),
              BorderThickness = new Thickness(t.crit ? 0.9 : 0.4)
            };
            // The inner full-colour strip shows progress as a fraction of the bar width. A 70% row
            // on a 100-wide bar gets a 70-wide strip.
            bar.Child = new Border { Width = w * progressPattern[i % progressPattern.Length] / 100.0, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(g) };
            // Canvas top 3.5 centres the 6-high bar in the 13-high row.
            Canvas.SetLeft(bar, x); Canvas.SetTop(bar, 13 / 2.0 - 3);
            canvas.Children.Add(bar);
          }
        }
        DateTime ts = day0.AddDays(t.startDay);
        // The finish date is inclusive: a 15-day task starting on day 0 finishes on day 14. The
        // Math.Max keeps a zero-length item finishing on its start day.
        DateTime tf = day0.AddDays(t.startDay + Math.Max(0, t.durDays - 1));
        // Names are indented three spaces per level. A milestone's finish column repeats its start
        // date. Summary rows get the grey background and bold text.
        var row = BuildScheduleRow(false, (i + 1).ToString(),
                        new string(' ', t.lvl * 3) + t.name,
                        ts.ToString("dd/MM/yy"),
                        (t.kind == 2 ? ts : tf).ToString("dd/MM/yy"),
                        t.kind == 1 ? groupBgBrush : null, t.kind == 1, canvas);
        ganttBody.Children.Add(new Border
        {
          BorderBrush = brushLine,
          BorderThickness = new Thickness(1, 0, 1, 1),
          Child = row
        });
      }
      this.PvScheduleMock.Children.Add(ganttBody);
      // The legend is built here but is not attached until UpdateSchedulePreviewLegend is called.
      BuildSchedulePreviewLegend();
      // This seeds the title block with the default title, no subtitle and no logos, so the mock
      // looks complete before any caller update.
      UpdateSchedulePreview("TIẾN ĐỘ THI CÔNG", "", null, null);
    }

    /// <summary>
    /// Xây dải chú thích dưới tiến độ (gắn vào trang khi cập nhật chế độ hiển thị).
    /// Bố cục: [logo bên trái] [mã màu] [ghi chú].
    /// </summary>
    private void BuildSchedulePreviewLegend()
    {
      var border = new SolidColorBrush(Color.FromRgb(71, 85, 105));
      var ink = new SolidColorBrush(Color.FromRgb(31, 41, 55));
      var font = new FontFamily("Arial");

      // The band has three columns: auto for the logo cell, star for the colour key, and auto for
      // the notes cell.
      var band = new Grid();
      band.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      band.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      band.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      _pvLegendLogo = new Image { Height = 30, MaxWidth = 90, Stretch = Stretch.Uniform, Margin = new Thickness(6, 4, 6, 4) };
      var logoCell = new Border { BorderBrush = border, BorderThickness = new Thickness(0, 0, 0.7, 0), Child = _pvLegendLogo };
      Grid.SetColumn(logoCell, 0);
      band.Children.Add(logoCell);

      // Mỗi cặp (ký hiệu, nhãn) của bảng mã màu.
      (UIElement symbol, string label)[] items =
      {
        (Chip(Color.FromRgb(76, 175, 80), false), "Công tác (màu nhóm)"),
        (Chip(Color.FromRgb(76, 175, 80), true), "Công tác găng"),
        (new Border { Width = 18, Height = 2.6, Background = new SolidColorBrush(Color.FromRgb(15, 72, 126)), VerticalAlignment = VerticalAlignment.Center }, "Nhóm công việc"),
        (new TextBlock { Text = "◆", FontSize = 7, Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)), HorizontalAlignment = HorizontalAlignment.Center }, "Mốc"),
        (new Border { Width = 18, Height = 0.8, Background = new SolidColorBrush(Color.FromRgb(148, 163, 184)), VerticalAlignment = VerticalAlignment.Center }, "Liên kết"),
        (new Border { Width = 0.9, Height = 8, Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)) }, "Ngày báo cáo"),
      };
      // Xếp theo CỘT: 2 cột × 3 hàng.
      var key = new UniformGrid { Rows = 3, Columns = 2, Margin = new Thickness(6, 3, 6, 3) };
      // UniformGrid fills row by row, so this order gives rows (0,3), (1,4), (2,5). Items 0–2 then
      // read down the first column and items 3–5 down the second.
      foreach (int idx in new[] { 0, 3, 1, 4, 2, 5 })
      {
        var pair = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0.5, 6, 0.5) };
        var slot = new Grid { Width = 22, Margin = new Thickness(0, 0, 4, 0) };
        slot.Children.Add(items[idx].symbol);
        pair.Children.Add(slot);
        pair.Children.Add(new TextBlock { Text = items[idx].label, FontFamily = font, FontSize = 6, Foreground = ink, VerticalAlignment = VerticalAlignment.Center });
        key.Children.Add(pair);
      }
      Grid.SetColumn(key, 1);
      band.Children.Add(key);

      // MaxWidth makes long notes wrap instead of widening the auto column and squeezing the
      // colour key.
      _pvLegendNotes = new TextBlock { FontFamily = font, FontSize = 6, Foreground = ink, TextWrapping = TextWrapping.Wrap, MaxWidth = 150 };
      var noteCell = new StackPanel { Margin = new Thickness(6, 3, 6, 3) };
      noteCell.Children.Add(new TextBlock { Text = "Ghi chú", FontFamily = font, FontSize = 6, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)) });
      noteCell.Children.Add(_pvLegendNotes);
      _pvLegendNotesCell = new Border { BorderBrush = border, BorderThickness = new Thickness(0.7, 0, 0, 0), Child = noteCell };
      Grid.SetColumn(_pvLegendNotesCell, 2);
      band.Children.Add(_pvLegendNotesCell);

      _pvLegendBand = new Border { BorderBrush = border, BorderThickness = new Thickness(0.7), Background = Brushes.White, Margin = new Thickness(0, 6, 0, 2), Child = band };
      // The paper grid is found by walking up the visual parents of the schedule host. If the
      // layout changes so the ancestor is not a Grid, this stays null and footer mode falls back
      // to the under-schedule position.
      _pvPaperGrid = (PvScheduleMock.Parent as FrameworkElement)?.Parent as Grid;
    }

    /// <summary>
    /// Builds a legend sample that matches the activity bars drawn in the mock. It uses the same
    /// 70%-toward-white fill, an 8-wide strip in the base colour to suggest progress, and a red
    /// border in place of the base colour when critical.
    /// </summary>
    private static UIElement Chip(Color baseC, bool crit)
    {
      var sample = new Border
      {
        Width = 18, Height = 5, CornerRadius = new CornerRadius(1),
        Background = new SolidColorBrush(Color.FromRgb((byte)(baseC.R + (255 - baseC.R) * 0.7), (byte)(baseC.G + (255 - baseC.G) * 0.7), (byte)(baseC.B + (255 - baseC.B) * 0.7))),
        BorderBrush = crit ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : new SolidColorBrush(baseC),
        BorderThickness = new Thickness(crit ? 0.9 : 0.4),
        VerticalAlignment = VerticalAlignment.Center
      };
      sample.Child = new Border { Width = 8, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(baseC) };
      return sample;
    }

    /// <summary>
    /// Cập nhật dải chú thích (logo + mã màu + ghi chú):
    /// ngay dưới tiến độ hoặc ở cuối trang.
    /// </summary>
    public void UpdateSchedulePreviewLegend(ScheduleLegendMode mode, string logoPath, string notes)
    {
      // In estimate mode the legend was never built, so calls do nothing.
      if (_pvLegendBand == null)
        return;
      // The band is detached from wherever it sits first. A WPF element can have only one parent,
      // so adding it to a new panel while still attached would throw.
      if (_pvLegendBand.Parent is Panel p)
        p.Children.Remove(_pvLegendBand);
      // Off leaves the band detached, which removes it from the preview.
      if (mode == ScheduleLegendMode.Off)
        return;
      var logo = LoadPreviewImage(logoPath);
      _pvLegendLogo.Source = logo;
      ((UIElement) _pvLegendLogo.Parent).Visibility =
        mode == ScheduleLegendMode.PageFooter && logo != null ? Visibility.Visible : Visibility.Collapsed;
      // Carriage returns are stripped so CRLF text wraps as plain line feeds. Null or
      // whitespace-only notes become empty, and empty notes hide the whole notes cell.
      string n = (notes ?? "").Replace("\r", "").Trim();
      _pvLegendNotes.Text = n;
      _pvLegendNotesCell.Visibility = n.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
      // Footer mode puts the band in row 2 of the paper grid, pinned to the bottom. Any other mode
      // appends it to the schedule host after the Gantt body, at the top of its slot.
      if (mode == ScheduleLegendMode.PageFooter && _pvPaperGrid != null)
      {
        Grid.SetRow(_pvLegendBand, 2);
        _pvLegendBand.VerticalAlignment = VerticalAlignment.Bottom;
        _pvPaperGrid.Children.Add(_pvLegendBand);
      }
      else
      {
        Grid.SetRow(_pvLegendBand, 0);   // ngay dưới tiến độ
        _pvLegendBand.VerticalAlignment = VerticalAlignment.Top;
        PvScheduleMock.Children.Add(_pvLegendBand);
      }
    }

    /// <summary>Cập nhật khối tiêu đề + logo hai bên (mẫu tiến độ).</summary>
    public void UpdateSchedulePreview(string title, string subtitle, string leftLogoPath, string rightLogoPath)
    {
      // This is a no-op unless the schedule preview was built, since the title fields are created
      // only there.
      if (_pvSchedTitle == null)
        return;
      // A blank title falls back to the default schedule title. A blank subtitle is collapsed so
      // it takes no vertical space.
      _pvSchedTitle.Text = string.IsNullOrWhiteSpace(title) ? "TIẾN ĐỘ THI CÔNG" : title.Trim();
      _pvSchedSubtitle.Text = subtitle?.Trim() ?? "";
      _pvSchedSubtitle.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;
      // Blank, missing or unreadable logo paths yield null, which clears the image.
      _pvSchedLeftLogo.Source = LoadPreviewImage(leftLogoPath);
      _pvSchedRightLogo.Source = LoadPreviewImage(rightLogoPath);
    }

    /// <summary>
    /// Adds the same bullet prefix used when the schedule preview sets its initial caption.
    /// </summary>
    public void SetPaperCaption(string caption)
    {
      if (TbPaperCaption != null)
        TbPaperCaption.Text = "  •  " + caption;
    }

    /// <summary>
    /// Returns null for a blank path, a file that does not exist, or any load failure, so callers
    /// can assign the result straight to Image.Source.
    /// </summary>
    private static BitmapImage LoadPreviewImage(string path)
    {
      if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        return null;
      try
      {
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad decodes the whole image during EndInit, so nothing is read from the file
        // afterwards. IgnoreImageCache makes a file replaced at the same path load fresh, and
        // Freeze makes the bitmap immutable.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bi.UriSource = new Uri(path, UriKind.Absolute);
        bi.EndInit();
        bi.Freeze();
        return bi;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Fills the estimate-mode mock with fixed sample rows. Column widths are 32 for the index, a
    /// star column for the description, then 60 and 70 for the two right-aligned amounts.
    /// </summary>
    private void BuildMockTableRows()
    {
      (string, string, string, string)[] rows =
      {
        ("1", "Công tác đào đất hố móng", "125,000", "45,000,000"),
        ("2", "Bê tông móng đá 1x2", "1,850,000", "187,500,000"),
        ("3", "Cốt thép móng D≤18", "18,500", "62,800,000"),
        ("4", "Ván khuôn móng", "95,000", "28,400,000"),
        ("5", "Xây tường gạch 200", "620,000", "94,200,000"),
        ("6", "Trát tường trong nhà", "82,000", "41,600,000"),
        ("7", "Lát gạch nền 600×600", "285,000", "76,300,000"),
        ("8", "Sơn nước trong nhà", "45,000", "22,800,000"),
        ("9", "Cửa nhôm kính", "2,450,000", "58,900,000"),
        ("10", "Hệ thống điện chiếu sáng", "-", "85,400,000"),
      };
      foreach (var r in rows)
      {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.Children.Add(MakeCell(r.Item1, 0, TextAlignment.Center));
        grid.Children.Add(MakeCell(r.Item2, 1, TextAlignment.Left, padLeft: 4));
        grid.Children.Add(MakeCell(r.Item3, 2, TextAlignment.Right, padRight: 4));
        grid.Children.Add(MakeCell(r.Item4, 3, TextAlignment.Right, padRight: 4));
        // Each row sits in a border that draws only a bottom rule, giving thin separators between
        // rows.
        var border = new Border
        {
          BorderBrush = new SolidColorBrush(Color.FromRgb(225, 228, 232)),
          BorderThickness = new Thickness(0, 0, 0, 1),
          Padding = new Thickness(0, 2, 0, 2)
        };
        border.Child = (UIElement) grid;
        this.PvMockRows.Children.Add((UIElement) border);
      }
    }

    /// <summary>
    /// Builds one estimate-table cell. Padding is applied as a margin on the side that matches the
    /// alignment, and overflowing text is cut with an ellipsis.
    /// </summary>
    private static TextBlock MakeCell(string text, int col, TextAlignment align, double padLeft = 0, double padRight = 0)
    {
      var tb = new TextBlock
      {
        Text = text, FontFamily = new FontFamily("Times New Roman"), FontSize = 8.0,
        TextAlignment = align, Margin = new Thickness(padLeft, 0, padRight, 0),
        TextTrimming = TextTrimming.CharacterEllipsis
      };
      Grid.SetColumn(tb, col);
      return tb;
    }

    /// <summary>
    /// Every text box feeding the preview gets a handler, and each handler re-copies the whole
    /// header or footer rather than just the changed box.
    /// </summary>
    private void HookPreviewEvents()
    {
      // Header text
      this.TbHL1.TextChanged += (_, _) => this.UpdateHeaderPreview();
      this.TbHL2.TextChanged += (_, _) => this.UpdateHeaderPreview();
      this.TbHC1.TextChanged += (_, _) => this.UpdateHeaderPreview();
      this.TbHC2.TextChanged += (_, _) => this.UpdateHeaderPreview();
      this.TbHR1.TextChanged += (_, _) => this.UpdateHeaderPreview();
      this.TbHR2.TextChanged += (_, _) => this.UpdateHeaderPreview();
      // Footer text
      this.TbFL.TextChanged += (_, _) => this.UpdateFooterPreview();
      this.TbFC.TextChanged += (_, _) => this.UpdateFooterPreview();
      this.TbFR.TextChanged += (_, _) => this.UpdateFooterPreview();
      // Logo
      this.TbLogoPath.TextChanged += (_, _) => this.UpdateLogoPreview();
      // The percentage label updates even during a bulk load. The image opacity changes only when
      // previews are not suspended. The slider runs 0–100 and is rounded, so 37.6 gives opacity
      // 0.38.
      this.SlOpacity.ValueChanged += (_, _) =>
      {
        this.UpdateOpacityLabel();
        if (this._suspendPreview || this.ImgLogoPreview == null)
          return;
        this.ImgLogoPreview.Opacity = Math.Round(this.SlOpacity.Value) / 100.0;
      };
      // Ratio sliders → cập nhật preview ngay khi kéo
      this.SlHeaderRatio1.ValueChanged += (_, _) => this.OnHeaderRatioSliderChanged();
      this.SlHeaderRatio2.ValueChanged += (_, _) => this.OnHeaderRatioSliderChanged();
      this.SlFooterRatio1.ValueChanged += (_, _) => this.OnFooterRatioSliderChanged();
      this.SlFooterRatio2.ValueChanged += (_, _) => this.OnFooterRatioSliderChanged();
    }

    /// <summary>
    /// Pushes a settings object into every control. It is used both at start-up and by the Reset
    /// button.
    /// </summary>
    private void LoadFromSettings(PdfExportSettings s)
    {
      // The flag is cleared in finally so an exception while filling controls cannot leave the
      // previews permanently frozen.
      this._suspendPreview = true;
      try
      {
        this.TbHL1.Text = s.HeaderLeftLine1;
        this.TbHL2.Text = s.HeaderLeftLine2;
        this.TbHC1.Text = s.HeaderCenterLine1;
        this.TbHC2.Text = s.HeaderCenterLine2;
        this.TbHR1.Text = s.HeaderRightLine1;
        this.TbHR2.Text = s.HeaderRightLine2;
        this.TbFL.Text = s.FooterLeft;
        this.TbFC.Text = s.FooterCenter;
        this.TbFR.Text = s.FooterRight;
        this.CbUseLogo.IsChecked = new bool?(s.UseLogo);
        this.TbLogoPath.Text = s.LogoFilePath ?? "";
        // Stored opacity is a 0–1 fraction, while the slider works in whole percent; for example,
        // 0.35 becomes 35.
        this.SlOpacity.Value = Math.Round(s.LogoOpacity * 100.0);
        this.UpdateOpacityLabel();
        // Any position other than TopRight or BottomRight selects the Center radio button.
        switch (s.LogoPosition)
        {
          case LogoPosition.TopRight:
            this.RbTopRight.IsChecked = new bool?(true);
            break;
          case LogoPosition.BottomRight:
            this.RbBottomRight.IsChecked = new bool?(true);
            break;
          default:
            this.RbCenter.IsChecked = new bool?(true);
            break;
        }
        this.CbApplyToAll.IsChecked = new bool?(s.IsAppliedToAll);
        this.UpdateLogoPanelEnabled();
        // Slider tỷ lệ có cặp ràng buộc, nên được khởi tạo theo cặp trọng số tương đối.
        LoadRatioFromWeights(s.HeaderColLeftWeight, s.HeaderColCenterWeight, s.HeaderColRightWeight,
                             this.SlHeaderRatio1, this.SlHeaderRatio2);
        LoadRatioFromWeights(s.FooterColLeftWeight, s.FooterColCenterWeight, s.FooterColRightWeight,
                             this.SlFooterRatio1, this.SlFooterRatio2);
      }
      finally
      {
        this._suspendPreview = false;
      }
      // With the flag cleared, each preview is refreshed once from the now-filled controls. The
      // ratio previews are applied here because the ratio handlers were skipped during loading.
      this.UpdateHeaderPreview();
      this.UpdateFooterPreview();
      this.UpdateLogoPreview();
      this.ApplyHeaderRatioToPreview();
      this.ApplyFooterRatioToPreview();
    }

    /// <summary>
    /// Text fields are trimmed, and null text becomes empty. Opacity is the rounded slider value
    /// over 100. The logo position checks TopRight first, then BottomRight, then falls back to
    /// Center. LogoWidthPercent is always 0.45 here whatever was loaded.
    /// </summary>
    private PdfExportSettings BuildResult() => new PdfExportSettings()
    {
      HeaderLeftLine1 = this.TbHL1.Text?.Trim() ?? "",
      HeaderLeftLine2 = this.TbHL2.Text?.Trim() ?? "",
      HeaderCenterLine1 = this.TbHC1.Text?.Trim() ?? "",
      HeaderCenterLine2 = this.TbHC2.Text?.Trim() ?? "",
      HeaderRightLine1 = this.TbHR1.Text?.Trim() ?? "",
      HeaderRightLine2 = this.TbHR2.Text?.Trim() ?? "",
      FooterLeft = this.TbFL.Text?.Trim() ?? "",
      FooterCenter = this.TbFC.Text?.Trim() ?? "",
      FooterRight = this.TbFR.Text?.Trim() ?? "",
      UseLogo = this.CbUseLogo.IsChecked.GetValueOrDefault(),
      LogoFilePath = this.TbLogoPath.Text?.Trim() ?? "",
      LogoOpacity = Math.Round(this.SlOpacity.Value) / 100.0,
      LogoPosition = this.RbTopRight.IsChecked.GetValueOrDefault()
                         ? LogoPosition.TopRight
                         : (!this.RbBottomRight.IsChecked.GetValueOrDefault()
                                ? LogoPosition.Center
                                : LogoPosition.BottomRight),
      LogoWidthPercent = 0.45,
      IsAppliedToAll = this.CbApplyToAll.IsChecked.GetValueOrDefault(),
      HeaderColLeftWeight = WeightLeft(this.SlHeaderRatio1.Value, this.SlHeaderRatio2.Value),
      HeaderColCenterWeight = WeightCenter(this.SlHeaderRatio1.Value, this.SlHeaderRatio2.Value),
      HeaderColRightWeight = WeightRight(this.SlHeaderRatio1.Value, this.SlHeaderRatio2.Value),
      FooterColLeftWeight = WeightLeft(this.SlFooterRatio1.Value, this.SlFooterRatio2.Value),
      FooterColCenterWeight = WeightCenter(this.SlFooterRatio1.Value, this.SlFooterRatio2.Value),
      FooterColRightWeight = WeightRight(this.SlFooterRatio1.Value, this.SlFooterRatio2.Value),
    };

    /// <summary>
    /// Each column's share comes from the two cut points (left = r1, centre = r2 − r1, right = 100
    /// − r2), floored at 8 percent and returned as a fraction.
    /// </summary>
    private static double WeightLeft(double r1, double r2) => Math.Max(8.0, r1) / 100.0;
    private static double WeightCenter(double r1, double r2) => Math.Max(8.0, r2 - r1) / 100.0;
    private static double WeightRight(double r1, double r2) => Math.Max(8.0, 100.0 - r2) / 100.0;

    /// <summary>
    /// Đồng bộ giá trị từ 3 trọng số vào cặp slider (để mở dialog lên
    /// vẫn hiển thị đúng bố cục đã lưu). Không bắn sự kiện loại lại vòng.
    /// </summary>
    private void LoadRatioFromWeights(double wL, double wC, double wR, Slider slider1, Slider slider2)
    {
      // Weights are normalised, so any scale works: 1, 2, 1 gives cut points 25 and 75. A zero or
      // negative total falls back to equal thirds, giving 33.3 and 66.7.
      double sum = wL + wC + wR;
      if (sum <= 0)
      {
        wL = wC = wR = 1;
        sum = 3;
      }
      double v1 = (wL / sum) * 100.0;
      double v2 = ((wL + wC) / sum) * 100.0;
      // Validate kẹp trong range, đảm bảo v2 > v1
      v1 = Math.Max(slider1.Minimum, Math.Min(slider1.Maximum, v1));
      v2 = Math.Max(slider2.Minimum, Math.Min(slider2.Maximum, v2));
      if (v2 <= v1 + 8)
        v2 = Math.Min(slider2.Maximum, v1 + 8);
      // The flag keeps the ratio handlers from running on these writes, so the preview columns are
      // applied later by the caller.
      this._suspendRatioSync = true;
      try
      {
        slider1.Value = v1;
        slider2.Value = v2;
      }
      finally
      {
        this._suspendRatioSync = false;
      }
    }

    /// <summary>
    /// Keeps the centre column wider than 8 points by moving only the second slider, whichever
    /// slider was dragged. For example, with slider 1 at 60 and slider 2 dragged to 65, slider 2
    /// snaps to 68.
    /// </summary>
    private void OnHeaderRatioSliderChanged()
    {
      if (this._suspendRatioSync)
        return;
      if (this.SlHeaderRatio2.Value <= this.SlHeaderRatio1.Value + 8)
      {
        // The correcting write raises ValueChanged again, and the flag makes that nested call
        // return at once.
        this._suspendRatioSync = true;
        try
        {
          this.SlHeaderRatio2.Value = Math.Min(this.SlHeaderRatio2.Maximum, this.SlHeaderRatio1.Value + 8);
        }
        finally
        {
          this._suspendRatioSync = false;
        }
      }
      this.ApplyHeaderRatioToPreview();
      this.UpdateHeaderRatioInfo();
    }

    /// <summary>
    /// Footer counterpart of the header handler, with the same 8-point gap rule applied to the
    /// footer pair.
    /// </summary>
    private void OnFooterRatioSliderChanged()
    {
      if (this._suspendRatioSync)
        return;
      if (this.SlFooterRatio2.Value <= this.SlFooterRatio1.Value + 8)
      {
        this._suspendRatioSync = true;
        try
        {
          this.SlFooterRatio2.Value = Math.Min(this.SlFooterRatio2.Maximum, this.SlFooterRatio1.Value + 8);
        }
        finally
        {
          this._suspendRatioSync = false;
        }
      }
      this.ApplyFooterRatioToPreview();
      this.UpdateFooterRatioInfo();
    }

    /// <summary>
    /// The named preview columns may not exist yet, so the method does nothing then.
    /// </summary>
    private void ApplyHeaderRatioToPreview()
    {
      if (this.PvHCol1 == null)
        return;
      double v1 = this.SlHeaderRatio1.Value;
      double v2 = this.SlHeaderRatio2.Value;
      // Tỷ lệ → trọng số tương đối cho Grid (Star)
      double wL = Math.Max(8.0, v1);
      double wC = Math.Max(8.0, v2 - v1);
      double wR = Math.Max(8.0, 100.0 - v2);
      this.PvHCol1.Width = new GridLength(wL, GridUnitType.Star);
      this.PvHCol2.Width = new GridLength(wC, GridUnitType.Star);
      this.PvHCol3.Width = new GridLength(wR, GridUnitType.Star);
      this.UpdateHeaderRatioInfo();
    }

    /// <summary>
    /// Footer counterpart: applies the same floored star weights to the footer preview columns.
    /// </summary>
    private void ApplyFooterRatioToPreview()
    {
      if (this.PvFCol1 == null)
        return;
      double v1 = this.SlFooterRatio1.Value;
      double v2 = this.SlFooterRatio2.Value;
      double wL = Math.Max(8.0, v1);
      double wC = Math.Max(8.0, v2 - v1);
      double wR = Math.Max(8.0, 100.0 - v2);
      this.PvFCol1.Width = new GridLength(wL, GridUnitType.Star);
      this.PvFCol2.Width = new GridLength(wC, GridUnitType.Star);
      this.PvFCol3.Width = new GridLength(wR, GridUnitType.Star);
      this.UpdateFooterRatioInfo();
    }

    /// <summary>
    /// The third share is computed as the remainder so the displayed percentages always add to 100.
    /// For example, cuts 33.4 and 66.6 display as 33% • 33% • 34%.
    /// </summary>
    private void UpdateHeaderRatioInfo()
    {
      if (this.TbHeaderRatioInfo == null)
        return;
      double v1 = this.SlHeaderRatio1.Value;
      double v2 = this.SlHeaderRatio2.Value;
      int p1 = (int) Math.Round(v1);
      int p2 = (int) Math.Round(v2 - v1);
      int p3 = 100 - p1 - p2;
      this.TbHeaderRatioInfo.Text = $"{p1}% • {p2}% • {p3}%";
    }

    /// <summary>
    /// Footer counterpart of the percentage label, using the same remainder rule.
    /// </summary>
    private void UpdateFooterRatioInfo()
    {
      if (this.TbFooterRatioInfo == null)
        return;
      double v1 = this.SlFooterRatio1.Value;
      double v2 = this.SlFooterRatio2.Value;
      int p1 = (int) Math.Round(v1);
      int p2 = (int) Math.Round(v2 - v1);
      int p3 = 100 - p1 - p2;
      this.TbFooterRatioInfo.Text = $"{p1}% • {p2}% • {p3}%";
    }

    /// <summary>Kéo GridSplitter giữa 3 cột → đồng bộ về hai slider.</summary>
    private void PvHSplit_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
      // Runs on each drag step of the header splitter and reads back the widths the splitter has
      // just set.
      this.SyncRatioFromGrid(this.PvHCol1, this.PvHCol2, this.PvHCol3,
                             this.SlHeaderRatio1, this.SlHeaderRatio2, this.UpdateHeaderRatioInfo);
    }

    private void PvFSplit_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
      // Runs on each drag step of the footer splitter, feeding its columns into the footer
      // sliders.
      this.SyncRatioFromGrid(this.PvFCol1, this.PvFCol2, this.PvFCol3,
                             this.SlFooterRatio1, this.SlFooterRatio2, this.UpdateFooterRatioInfo);
    }

    private void SyncRatioFromGrid(System.Windows.Controls.ColumnDefinition c1,
                                   System.Windows.Controls.ColumnDefinition c2,
                                   System.Windows.Controls.ColumnDefinition c3,
                                   Slider slider1, Slider slider2, Action updateInfo)
    {
      // The rendered widths become the two cut points; for example, widths 200, 400 and 200 give
      // 25 and 75. A zero total means the grid has not been laid out yet, so nothing changes.
      double w1 = c1.ActualWidth;
      double w2 = c2.ActualWidth;
      double w3 = c3.ActualWidth;
      double sum = w1 + w2 + w3;
      if (sum <= 0)
        return;
      double v1 = (w1 / sum) * 100.0;
      double v2 = ((w1 + w2) / sum) * 100.0;
      v1 = Math.Max(slider1.Minimum, Math.Min(slider1.Maximum, v1));
      v2 = Math.Max(slider2.Minimum, Math.Min(slider2.Maximum, v2));
      // Slider writes are suspended so the ratio handlers do not reapply star widths and fight the
      // splitter mid-drag. Only the info label is refreshed, and the 8-point gap is not enforced
      // on this path.
      this._suspendRatioSync = true;
      try
      {
        slider1.Value = v1;
        slider2.Value = v2;
      }
      finally
      {
        this._suspendRatioSync = false;
      }
      updateInfo();
    }

    /// <summary>
    /// Copies header text verbatim (untrimmed) into the mock page; trimming happens only when the
    /// result is built.
    /// </summary>
    private void UpdateHeaderPreview()
    {
      if (this._suspendPreview)
        return;
      this.PvHL1.Text = this.TbHL1.Text ?? "";
      this.PvHL2.Text = this.TbHL2.Text ?? "";
      this.PvHC1.Text = this.TbHC1.Text ?? "";
      this.PvHC2.Text = this.TbHC2.Text ?? "";
      this.PvHR1.Text = this.TbHR1.Text ?? "";
      this.PvHR2.Text = this.TbHR2.Text ?? "";
    }

    /// <summary>
    /// Copies the three footer cells verbatim into the mock page; skipped while a bulk load is in
    /// progress.
    /// </summary>
    private void UpdateFooterPreview()
    {
      if (this._suspendPreview)
        return;
      this.PvFL.Text = this.TbFL.Text ?? "";
      this.PvFC.Text = this.TbFC.Text ?? "";
      this.PvFR.Text = this.TbFR.Text ?? "";
    }

    /// <summary>
    /// Hides the logo when it is switched off, the path is blank or the file is missing, and also
    /// when loading throws. Otherwise it loads the image the same way as LoadPreviewImage, then
    /// applies opacity and position.
    /// </summary>
    private void UpdateLogoPreview()
    {
      if (this._suspendPreview)
        return;
      if (this.ImgLogoPreview == null)
        return;
      string path = this.TbLogoPath?.Text?.Trim() ?? "";
      if (!this.CbUseLogo.IsChecked.GetValueOrDefault() || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
      {
        this.ImgLogoPreview.Source = null;
        ((UIElement) this.ImgLogoPreview).Visibility = Visibility.Collapsed;
        return;
      }
      try
      {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bi.UriSource = new Uri(path, UriKind.Absolute);
        bi.EndInit();
        bi.Freeze();
        this.ImgLogoPreview.Source = bi;
      }
      catch
      {
        this.ImgLogoPreview.Source = null;
        ((UIElement) this.ImgLogoPreview).Visibility = Visibility.Collapsed;
        return;
      }
      ((UIElement) this.ImgLogoPreview).Visibility = Visibility.Visible;
      ((UIElement) this.ImgLogoPreview).Opacity = Math.Round(this.SlOpacity.Value) / 100.0;
      this.ApplyLogoPosition();
    }

    /// <summary>
    /// The corner positions use a 128-wide logo inset from the page edges. Center uses a 270-wide
    /// logo with no margin, which also covers any unexpected radio state.
    /// </summary>
    private void ApplyLogoPosition()
    {
      if (this.ImgLogoPreview == null)
        return;
      if (this.RbTopRight.IsChecked.GetValueOrDefault())
      {
        this.ImgLogoPreview.Width = 128.0;
        this.ImgLogoPreview.HorizontalAlignment = HorizontalAlignment.Right;
        this.ImgLogoPreview.VerticalAlignment = VerticalAlignment.Top;
        this.ImgLogoPreview.Margin = new Thickness(0, 42.0, 42.0, 0);
      }
      else if (this.RbBottomRight.IsChecked.GetValueOrDefault())
      {
        this.ImgLogoPreview.Width = 128.0;
        this.ImgLogoPreview.HorizontalAlignment = HorizontalAlignment.Right;
        this.ImgLogoPreview.VerticalAlignment = VerticalAlignment.Bottom;
        this.ImgLogoPreview.Margin = new Thickness(0, 0, 42.0, 70.0);
      }
      else
      {
        this.ImgLogoPreview.Width = 270.0;
        this.ImgLogoPreview.HorizontalAlignment = HorizontalAlignment.Center;
        this.ImgLogoPreview.VerticalAlignment = VerticalAlignment.Center;
        this.ImgLogoPreview.Margin = new Thickness(0);
      }
    }

    /// <summary>
    /// Toggling the checkbox both enables or disables the logo option panel and shows or hides the
    /// preview image.
    /// </summary>
    private void CbUseLogo_Toggled(object sender, RoutedEventArgs e)
    {
      this.UpdateLogoPanelEnabled();
      this.UpdateLogoPreview();
    }

    /// <summary>
    /// This is skipped during a bulk load, because the load's final UpdateLogoPreview places the
    /// image after all radio buttons are set.
    /// </summary>
    private void LogoPos_Changed(object sender, RoutedEventArgs e)
    {
      if (this._suspendPreview)
        return;
      this.ApplyLogoPosition();
    }

    /// <summary>
    /// The option panel follows the checkbox, and an unset (null) checkbox counts as off.
    /// </summary>
    private void UpdateLogoPanelEnabled()
    {
      if (this.PnLogoOptions == null)
        return;
      this.PnLogoOptions.IsEnabled = this.CbUseLogo.IsChecked.GetValueOrDefault();
    }

    private void UpdateOpacityLabel()
    {
      if (this.TbOpacityValue == null)
        return;
      this.TbOpacityValue.Text = $"{Math.Round(this.SlOpacity.Value)}%";
    }

    /// <summary>
    /// Opens the picker in the folder of the current path when that folder exists. A malformed path
    /// that makes GetDirectoryName throw is ignored and the picker opens with its default folder.
    /// </summary>
    private void BtnPickLogo_Click(object sender, RoutedEventArgs e)
    {
      var dlg = new OpenFileDialog
      {
        Title = "Chọn file logo",
        Filter = "Ảnh PNG hoặc JPG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
      };
      if (!string.IsNullOrWhiteSpace(this.TbLogoPath.Text))
      {
        try
        {
          string dir = System.IO.Path.GetDirectoryName(this.TbLogoPath.Text);
          if (Directory.Exists(dir))
            dlg.InitialDirectory = dir;
        }
        catch
        {
        }
      }
      if (dlg.ShowDialog((Window) this).GetValueOrDefault())
      {
        // Writing the path fires the TextChanged hook, which refreshes the preview. Picking a file
        // also switches the logo on if it was off.
        this.TbLogoPath.Text = dlg.FileName;
        if (!this.CbUseLogo.IsChecked.GetValueOrDefault())
          this.CbUseLogo.IsChecked = new bool?(true);
      }
    }

    /// <summary>
    /// Refills every control with default settings. The dialog stays open and Result is not
    /// touched.
    /// </summary>
    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
      this.LoadFromSettings(new PdfExportSettings());
    }

    /// <summary>
    /// Closes with a false dialog result and leaves Result at its default value.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = new bool?(false);
      this.Close();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
      // The path is checked only when the logo is on; an invalid path with the logo off is saved
      // as typed. A failed check shows a warning and keeps the dialog open.
      if (this.CbUseLogo.IsChecked.GetValueOrDefault())
      {
        string path = this.TbLogoPath.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
          BTMessage.Show(
            "Bạn đã bật \"Sử dụng logo\" nhưng chưa chọn file hợp lệ.\n" +
            "Vui lòng chọn lại hoặc bỏ tích \"Sử dụng logo\".",
            "Thiếu file logo",
            MessageButtons.OK,
            MessageInfo.Warning,
            MessageResult.None);
          return;
        }
      }
      // Result is built only after validation, and DialogResult true signals acceptance to the
      // caller.
      this.Result = this.BuildResult();
      this.DialogResult = new bool?(true);
      this.Close();
    }

    // Dựng một hàng của bảng tiến độ mẫu (cột STT, tên, bắt đầu, kết thúc, vùng Gantt).
    internal static Grid BuildScheduleRow(bool header, string no, string name, string start, string finish,
        Brush bg, bool bold, UIElement gantt)
    {
        // Both header and body rows use the same fixed widths (24, star, 44, 44, 420), so the
        // columns line up vertically. Header rows are at least 18 high and body rows at least 13.
        // A null chart element leaves the fifth column empty.
        var g = new Grid { Background = bg ?? Brushes.Transparent, MinHeight = header ? 18 : 13 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        g.Children.Add(MakeScheduleCell(no, 0, TextAlignment.Center, header: header, bold: bold));
        g.Children.Add(MakeScheduleCell(name, 1, TextAlignment.Left, header: header, bold: bold));
        g.Children.Add(MakeScheduleCell(start, 2, TextAlignment.Center, header: header, bold: bold));
        g.Children.Add(MakeScheduleCell(finish, 3, TextAlignment.Center, header: header, bold: bold));
        if (gantt != null)
        {
            Grid.SetColumn(gantt, 4);
            g.Children.Add(gantt);
        }
        return g;
    }

    /// <summary>
    /// Builds one schedule-table cell. Header and group rows use bold text, others normal weight,
    /// and overflow is cut with an ellipsis.
    /// </summary>
    private static TextBlock MakeScheduleCell(string text, int col, TextAlignment align, bool header, bool bold)
    {
        var tb = new TextBlock
        {
            Text = text, FontFamily = new FontFamily("Arial"), FontSize = 6.5,
            FontWeight = (header || bold) ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 3, 0), TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(tb, col);
        return tb;
    }
  }
}
