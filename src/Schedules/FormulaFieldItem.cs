/*
 * Holds one formula column while it is edited: a name and expression that become a FormulaField
 * through ToModel, plus formatting values that move to and from a ColumnFormat through
 * ToColumnFormat and LoadFromFormat. Every setter goes through the base view model so bound
 * controls refresh, and two setters also announce the derived properties that depend on them.
 */
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    /// <summary>ViewModel-friendly wrapper for FormulaField in the editor.</summary>
    public class FormulaFieldItem : BaseViewModel
    {
        private string _name = "";
        private string _expression = "";
        private bool _bold;
        private bool _italic;
        private bool _underline;
        private string _alignment = "Left";
        private string _numberFormat = "";
        private string _unit = "";
        private int _width = 120;
        private string _foreColor = "";
        private string _customDisplayName = "";

        /// <summary>
        /// Name and Expression also raise a change for Preview so its binding is re-read, although
        /// Preview returns the same text every time.
        /// </summary>
        public string Name       { get => _name;       set { SetProperty(ref _name, value);       OnPropertyChanged(nameof(Preview)); } }
        public string Expression { get => _expression; set { SetProperty(ref _expression, value); OnPropertyChanged(nameof(Preview)); } }
        public string Preview   => "=f(fields)";

        // Format properties
        public bool Bold        { get => _bold;        set => SetProperty(ref _bold, value); }
        public bool Italic      { get => _italic;      set => SetProperty(ref _italic, value); }
        public bool Underline   { get => _underline;   set => SetProperty(ref _underline, value); }
        public string Alignment { get => _alignment;   set => SetProperty(ref _alignment, value); }
        public string NumberFormat { get => _numberFormat; set => SetProperty(ref _numberFormat, value); }
        public string Unit      { get => _unit;        set => SetProperty(ref _unit, value); }
        public int Width        { get => _width;       set => SetProperty(ref _width, value); }
        public string ForeColor { get => _foreColor;   set => SetProperty(ref _foreColor, value); }
        public string CustomDisplayName { get => _customDisplayName; set { SetProperty(ref _customDisplayName, value); OnPropertyChanged(nameof(EffectiveDisplayName)); } }
        /// <summary>
        /// An empty or whitespace-only custom label falls back to Name; for example
        /// CustomDisplayName "  " with Name "Cost" shows "Cost".
        /// </summary>
        public string EffectiveDisplayName => string.IsNullOrWhiteSpace(_customDisplayName) ? Name : _customDisplayName;

        public ColumnFormat ToColumnFormat() => new() {
            Bold = Bold, Italic = Italic, Underline = Underline,
            Alignment = Alignment, NumberFormat = NumberFormat,
            Unit = Unit, Width = Width, ForeColor = ForeColor,
            DisplayName = CustomDisplayName
        };

        /// <summary>
        /// Copies each format value through the property setters, so each one raises its
        /// notification; fmt must not be null, and Width is taken as stored, zero or negative
        /// included.
        /// </summary>
        public void LoadFromFormat(ColumnFormat fmt)
        {
            Bold = fmt.Bold; Italic = fmt.Italic; Underline = fmt.Underline;
            Alignment = fmt.Alignment; NumberFormat = fmt.NumberFormat;
            Unit = fmt.Unit; Width = fmt.Width; ForeColor = fmt.ForeColor;
            CustomDisplayName = fmt.DisplayName;
        }

        /// <summary>
        /// Only the name and expression go into the model; the formatting travels separately as a
        /// ColumnFormat.
        /// </summary>
        public FormulaField ToModel() => new() { Name = Name, Expression = Expression };
    }
}
