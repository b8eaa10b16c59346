using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace GalvoFen.Icons
{
    /// <summary>
    /// انتخابگر قالب برای نمایش مناسب آیکون‌ها در کمبوباکس‌ها و آیتم‌های لیست
    /// </summary>
    public class IconTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ImageIconTemplate { get; set; }
        public DataTemplate GeometryIconTemplate { get; set; }
        public DataTemplate StringIconTemplate { get; set; }
        public DataTemplate FallbackIconTemplate { get; set; }

        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // Null goes straight to the fallback, which may itself be null.
            if (item == null)
                return FallbackIconTemplate;

            // Each specific template falls back to FallbackIconTemplate when it is not set in
            // XAML.
            if (item is string)
                return StringIconTemplate ?? FallbackIconTemplate;

            if (item is Geometry)
                return GeometryIconTemplate ?? FallbackIconTemplate;

            // Anything else, such as a Path from Pat, lands on the fallback.
            if (item is ImageSource)
                return ImageIconTemplate ?? FallbackIconTemplate;

            // در صورت عدم وجود قالب خاص برای نوع آیکون، از قالب پشتیبان استفاده می‌شود
            return FallbackIconTemplate;
        }
    }
}
