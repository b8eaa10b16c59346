/*
 * Draws a horizontal sample stroke across the element's vertical middle, using the colour, width
 * in mm and dash lengths of the bound Prev value, and redraws whenever Prev changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Plan;

/// <summary>Vẽ xem trước một kiểu nét (màu + độ dày + kiểu gạch) — WPF binding DP <see cref="Prev"/>.</summary>
public sealed class LinePreview : FrameworkElement
{
    public static readonly DependencyProperty PrevProperty =
        DependencyProperty.Register(nameof(Prev), typeof(OsPrev), typeof(LinePreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public OsPrev? Prev { get => (OsPrev?)GetValue(PrevProperty); set => SetValue(PrevProperty, value); }

    /// <summary>Số điểm ảnh cho 1 mm độ dày nét.</summary>
    private const double PxPerMm = 5;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Too small to show a stroke, so nothing is drawn.
        if (w < 8 || h < 2) return;
        var p = Prev ?? new OsPrev();

        Color col;
        // An empty colour means black, and an unparsable string also falls back to black.
        try { col = (Color)ColorConverter.ConvertFromString(string.IsNullOrEmpty(p.C) ? "#000000" : p.C); }
        catch { col = Colors.Black; }

        // For example, 0.25 mm × 5 gives 1.25 px, never below 1 px.
        double thick = Math.Max(1.0, p.W * PxPerMm);
        DashStyle style = DashStyles.Solid;
        var d = p.D;
        if (d != null && d.Length >= 2)
            style = new DashStyle(d.Select(v => Math.Max(0.1, v * PxPerMm / thick)).ToList(), 0);

        var pen = new Pen(new SolidColorBrush(col), thick)
        {
            DashStyle = style,
            DashCap = PenLineCap.Flat,
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat,
        };
        double y = h / 2;
        // Insets 3 px at each end, leaving a gap at the edges.
        dc.DrawLine(pen, new Point(3, y), new Point(w - 3, y));
    }
}
