using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Icons
{
    /// <summary>
    /// مدل داده‌ای برای آیتم‌های کمبوباکس که از قالب‌بندی آیکون‌ها پشتیبانی می‌کند
    /// </summary>
    public class ComboBoxObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Setters raise PropertyChanged on every assignment, even when the new value equals the
        /// old one.
        /// </summary>
        private string _text;
        private object _icon; // می‌تواند هندسه، ایموجی یا شیء آیکون باشد
        private string _emoji; // برای نمایش ایموجی

        public string Text
        {
            get => _text;
            set { _text = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Tag raises no change notification, so bindings read it once and miss later assignments.
        /// </summary>
        public object Tag { get; set; }

        public object Icon
        {
            get => _icon;
            set { _icon = value; OnPropertyChanged(); }
        }

        public string Emoji
        {
            get => _emoji;
            set { _emoji = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
