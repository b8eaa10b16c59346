/*
 * Builds styled Path shapes and picks a fill brush for the same six icon names; GetPathStyle backs
 * the properties, while GetColor works without any resource lookup.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalvoFen.Icons
{
    public static class Pat
    {
        public static Path GetPathStyle(string styleKey)
        {
            // A missing key or a non-Style resource yields null, leaving the Path unstyled.
            var style = Application.Current.TryFindResource(styleKey) as Style;
            // A new Path is made on each call, so each property read gives a distinct element that
            // can join its own parent.
            return new Path { Style = style };
        }

        // برای Path

        public static object Star => GetPathStyle("PatStar");
        public static object Heart => GetPathStyle("PatHeart");
        public static object Setting => GetPathStyle("PatSetting");
        public static object User => GetPathStyle("PatUser");
        public static object Add => GetPathStyle("PatAdd");
        public static object Home => GetPathStyle("PatHome");

        public static SolidColorBrush GetColor(string colorKey)
        {
            // Any name outside the six, including null, falls through the switch and keeps this
            // default color.
            Color color = (Color)ColorConverter.ConvertFromString("#FF0F487E");// default color
            switch (colorKey)
            {
                case "Star":
                    color = (Color)ColorConverter.ConvertFromString("#FFC107"); // زرد طلایی - مانند ستاره خالی شده
                    break;
                case "Heart":
                    color = (Color)ColorConverter.ConvertFromString("#F72585"); // صورتی پرنگ - مانند قلب
                    break;
                case "Setting":
                    color = (Color)ColorConverter.ConvertFromString("#5F6368"); // خاکستری مشکی - مانند چرخ‌دنده
                    break;
                case "User":
                    color = (Color)ColorConverter.ConvertFromString("#4CC9F0"); // آبی آسمانی - مانند آواتار
                    break;
                case "Add":
                    color = (Color)ColorConverter.ConvertFromString("#4CAF50"); // سبز مثبت - مانند علامت جمع
                    break;
                case "Home":
                    color = (Color)ColorConverter.ConvertFromString("#4361EE"); // آبی برند - مانند خانه
                    break;
            }

            // A fresh, unfrozen brush is made on each call, so a caller may change it without
            // affecting other icons.
            return new SolidColorBrush(color);
        }
    }
}
