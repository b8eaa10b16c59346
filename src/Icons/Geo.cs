/*
 * Maps six icon names to geometry resources found in the running application's resources; each
 * property repeats the lookup on every read, and a missing key gives null.
 */
using System.Windows;

namespace GalvoFen.Icons
{
    public static class Geo
    {
        // برای Geometry
        public static object Star => Application.Current.TryFindResource("GeoStar");
        public static object Heart => Application.Current.TryFindResource("GeoHeart");
        public static object Setting => Application.Current.TryFindResource("GeoSetting");
        public static object User => Application.Current.TryFindResource("GeoUser");
        public static object Add => Application.Current.TryFindResource("GeoAdd");
        public static object Home => Application.Current.TryFindResource("GeoHome");

        public static object GetIcon(string text)
        {
            // Names outside the six keep this bare object instead of null, so a caller can tell an
            // unknown name from a known name whose resource is missing.
            object icon = new object();
            switch (text)
            {
                case "Star": icon = Star; break;
                case "Heart": icon = Heart; break;
                case "Setting": icon = Setting; break;
                case "User": icon = User; break;
                case "Add": icon = Add; break;
                case "Home": icon = Home; break;
                default: break;
            }
            return icon;
        }
    }
}
