/*
 * Describes one field available to a schedule, with plain identity properties (group, type, name,
 * source, value) and the same formatting values a ColumnFormat holds. The formatting properties
 * raise change notifications for binding, and ToColumnFormat and LoadFromFormat move them to and
 * from a ColumnFormat.
 */
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    public class ScheduleField : BaseViewModel
    {
        public string Group { get; set; } = "";
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Source { get; set; } = "";
        public string Value { get; set; } = "";

        // Format properties
        private bool _bold;
        private bool _italic;
        private bool _underline;
        private string _alignment = "Left";
        private string _numberFormat = "";
        private string _unit = "";
        private string _foreColor = "";
        private int _width = 120;
        private string _customDisplayName = "";

        public bool Bold     { get => _bold;      set => SetProperty(ref _bold, value); }
        public bool Italic   { get => _italic;    set => SetProperty(ref _italic, value); }
        public bool Underline{ get => _underline; set => SetProperty(ref _underline, value); }
        public string Alignment { get => _alignment;
                                  set => SetProperty(ref _alignment, value); }
        /// <summary>
        /// NumberFormat and Unit assign directly and raise a notification on every set, even when
        /// the value is unchanged, unlike the setters that go through SetProperty.
        /// </summary>
        public string NumberFormat { get => _numberFormat;   set { _numberFormat = value; OnPropertyChanged(nameof(NumberFormat)); } }
        public string Unit      { get => _unit;      set { _unit = value; OnPropertyChanged(nameof(Unit)); } }
        public string ForeColor { get => _foreColor; set => SetProperty(ref _foreColor, value); }
        public int    Width     { get => _width;     set => SetProperty(ref _width, value); }
        public string CustomDisplayName
        {
            get => _customDisplayName;
            set { SetProperty(ref _customDisplayName, value); OnPropertyChanged(nameof(EffectiveDisplayName)); }
        }

        /// <summary>
        /// Falls back to DisplayName when the custom label is null, empty or whitespace.
        /// </summary>
        public string EffectiveDisplayName => string.IsNullOrWhiteSpace(_customDisplayName) ? DisplayName : _customDisplayName;

        /// <summary>
        /// Builds a short style label: Bold with Alignment "Center" gives "Bold Center", and Trim
        /// drops the leftover space, so Italic alone with an empty Alignment gives "Italic".
        /// </summary>
        public string PreviewStyle => ((Bold ? "Bold " : "") + (Italic ? "Italic " : "") + Alignment).Trim();

        public ColumnFormat ToColumnFormat() => new()
        {
            Bold = Bold, Italic = Italic, Underline = Underline,
            Alignment = Alignment, NumberFormat = NumberFormat,
            Unit = Unit, Width = Width, ForeColor = ForeColor,
            DisplayName = CustomDisplayName
        };

        public void LoadFromFormat(ColumnFormat fmt)
        {
            Bold = fmt.Bold; Italic = fmt.Italic; Underline = fmt.Underline;
            Alignment = fmt.Alignment; NumberFormat = fmt.NumberFormat;
            // A stored width of zero or less becomes 120, the same width a new field starts with.
            Unit = fmt.Unit; Width = fmt.Width > 0 ? fmt.Width : 120; ForeColor = fmt.ForeColor;
            CustomDisplayName = fmt.DisplayName;
        }
    }
}
