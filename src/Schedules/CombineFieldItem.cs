/*
 * Holds the editable state of one combined column: an ordered list of segments, each a field
 * reference wrapped in literal text before and after it, plus the column's display formatting.
 * Each segment builds its own preview, and the item joins those previews in order into one string.
 * Formatting comes in from a ColumnFormat through LoadFromFormat and goes out through
 * ToColumnFormat, and ToModel turns the item and its segments into a ComField with ComSegment
 * entries.
 */
using GalvoFen.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalvoFen.Schedules
{
    public class CombineSegment : BaseViewModel
    {
        public string Type { get; set; } = "Field";
        private string _value = "";
        public string Value
        {
            get => _value;
            // Each setter also raises Preview, because Preview is computed from Value, Before and
            // After and has no field of its own to notify.
            set { SetProperty(ref _value, value); OnPropertyChanged(nameof(Preview)); }
        }
        private string _before = "";
        public string Before
        {
            get => _before;
            set { SetProperty(ref _before, value); OnPropertyChanged(nameof(Preview)); }
        }
        private string _after = "";
        public string After
        {
            get => _after;
            set { SetProperty(ref _after, value); OnPropertyChanged(nameof(Preview)); }
        }

        /// <summary>
        /// Example: Before "L=", Value "Length" and After " mm" give "L=[Length] mm"; the brackets
        /// mark the field part.
        /// </summary>
        public string Preview => $"{Before}[{Value}]{After}";
        public bool IsField => true;
    }

    public class CombineFieldItem : BaseViewModel
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set { SetProperty(ref _name, value); OnPropertyChanged(nameof(Preview)); }
        }

        public ObservableCollection<CombineSegment> Segments { get; } = new ObservableCollection<CombineSegment>();

        public ObservableCollection<string> AvailableFieldNames { get; } = new ObservableCollection<string>();

        /// <summary>
        /// With no segments this shows "Empty"; otherwise the segment previews are joined with no
        /// separator, so "A[Width]" and "x[Height]" give "A[Width]x[Height]".
        /// </summary>
        public string Preview =>
            Segments.Count == 0 ? "Empty" :
            string.Join("", Segments.Select(s => s.Preview));

        /// <summary>
        /// Adding or removing segments, or editing a segment's text, raises nothing for this
        /// Preview, so code that changes Segments calls this to refresh bindings.
        /// </summary>
        public void NotifyPreview() => OnPropertyChanged(nameof(Preview));

        private bool _bold, _italic, _underline;
        public bool Bold { get => _bold; set => SetProperty(ref _bold, value); }
        public bool Italic { get => _italic; set => SetProperty(ref _italic, value); }
        public bool Underline { get => _underline; set => SetProperty(ref _underline, value); }
        private string _alignment = "Left";
        public string Alignment { get => _alignment; set => SetProperty(ref _alignment, value); }
        private int _width = 120;
        public int Width { get => _width; set => SetProperty(ref _width, value); }
        private string _foreColor = "";
        public string ForeColor { get => _foreColor; set => SetProperty(ref _foreColor, value); }
        private string _customDisplayName = "";
        public string CustomDisplayName
        {
            get => _customDisplayName;
            set { SetProperty(ref _customDisplayName, value); OnPropertyChanged(nameof(EffectiveDisplayName)); }
        }

        /// <summary>
        /// A blank or whitespace-only custom name falls back to Name.
        /// </summary>
        public string EffectiveDisplayName => string.IsNullOrWhiteSpace(_customDisplayName) ? Name : _customDisplayName;

        /// <summary>
        /// Every value is copied as given, including Width, so a stored width of zero stays zero.
        /// </summary>
        public void LoadFromFormat(ColumnFormat fmt)
        {
            Bold = fmt.Bold; Italic = fmt.Italic; Underline = fmt.Underline;
            Alignment = fmt.Alignment; Width = fmt.Width; ForeColor = fmt.ForeColor;
            CustomDisplayName = fmt.DisplayName;
        }

        public ColumnFormat ToColumnFormat() => new ColumnFormat
        {
            Bold = Bold,
            Italic = Italic,
            Underline = Underline,
            Alignment = Alignment,
            Width = Width,
            ForeColor = ForeColor,
            DisplayName = CustomDisplayName
        };

        /// <summary>
        /// Every segment is written with Type "Field" whatever its own Type holds, and Prefix and
        /// Suffix are always empty, so literal text travels only in each segment's Before and
        /// After.
        /// </summary>
        public ComField ToModel() => new ComField
        {
            Name = Name,
            Prefix = "",
            Suffix = "",
            Segments = Segments.Select(s => new ComSegment
            {
                Type = "Field",
                Value = s.Value,
                Before = s.Before,
                After = s.After
            }).ToList()
        };
    }
}
