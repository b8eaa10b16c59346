using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalvoFen.Helps
{
    /// <summary>
    /// Fits a button's width onto the nearest step of the 3·6·9 series
    /// 30 → 36 → 45 → 60 → 72 → 90 → 120 → 144 → 180 → 240 → 288 → 360.
    /// Past 360 px the width grows in 36 px steps.
    /// </summary>
    public static class Fit369
    {
        public static readonly double[] Series =
            { 30, 36, 45, 60, 72, 90, 120, 144, 180, 240, 288, 360 };

        /// <summary>Smallest step at or above need; past the series, spans in 36 px steps.</summary>
        public static double Pick(double need)
        {
            // Series must stay sorted ascending, because the first step at or above need is taken.
            foreach (var step in Series)
                if (step >= need) return step;
            // Past 360, rounds up to a multiple of 36; for example, need 400 gives 12 × 36 = 432.
            return Math.Ceiling(need / 36d) * 36d;
        }

        /// <summary>Rendered width of text at the control's own font.</summary>
        public static double TextWidth(Control c, string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            double ppd = 1;
            // GetDpi can throw for an element not yet in a visual tree; 1 pixel per dip is kept
            // then.
            try { ppd = VisualTreeHelper.GetDpi(c).PixelsPerDip; } catch { }
            var typeface = new Typeface(c.FontFamily, c.FontStyle, c.FontWeight, c.FontStretch);
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight, typeface, c.FontSize, Brushes.Black, ppd);
            // Trailing spaces are counted so padded labels keep their width.
            return ft.WidthIncludingTrailingWhitespace;
        }

        /// <summary>The 3·6·9 width a button's text + padding calls for.</summary>
        public static double Width(Button b, string text = null)
        {
            // Non-string content measures as empty text, so only padding and the glyph count.
            text ??= (b.Content as string) ?? "";
            double need = TextWidth(b, text);
            if (b.Tag is Geometry) need += 21;          // drop-down glyph + gap
            // Adds 10% plus 4 px slack; for example, text 50 → 59 → Pick gives 60.
            return Pick(1.1 * need + 4);
        }

        /// <summary>Sets the button's width to the nearest series step. Null-safe.</summary>
        public static void Apply(Button b)
        {
            if (b is null) return;
            // Measurement failures leave the current width unchanged.
            try { b.Width = Width(b); } catch { }
        }
    }
}
