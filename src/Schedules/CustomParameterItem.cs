/*
 * Holds one user-defined schedule parameter while it is edited: its name, default value,
 * description, kind, a quantity field with a multiplier, and its column formatting. Type drives
 * the two boolean views IsTextType and IsNormCodeType, which a view can bind to as choices that
 * exclude each other. Format values come in through LoadFromFormat and go out through
 * ToColumnFormat, and EffectiveDisplayName picks the name to show.
 */
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    public class CustomParameterItem : BaseViewModel
    {
        private string _name = "";
        private string _defaultValue = "";
        private string _description = "";
        private CustomParameterType _type;
        private string _quantityField;
        private double _multiplier = 1;
        private bool _bold, _italic, _underline;
        private string _alignment = "Left";
        private int _width = 150;
        private string _foreColor = "";
        private string _customDisplayName = "";

        public string Name
        {
            get => _name;
            // Also raises EffectiveDisplayName, which shows Name whenever no custom display name
            // is set.
            set { SetProperty(ref _name, value); OnPropertyChanged(nameof(EffectiveDisplayName)); }
        }

        public string DefaultValue { get => _defaultValue; set => SetProperty(ref _defaultValue, value); }
        public string Description { get => _description; set => SetProperty(ref _description, value); }
        public CustomParameterType Type
        {
            get => _type;
            set
            {
                // Returns before SetProperty when the kind is unchanged, so the two derived flags
                // are not announced again for an assignment that changes nothing.
                if (_type == value)
                {
                    return;
                }
                SetProperty(ref _type, value);
                OnPropertyChanged(nameof(IsTextType));
                OnPropertyChanged(nameof(IsNormCodeType));
            }
        }

        public bool IsTextType
        {
            get { return Type == CustomParameterType.Text; }
            // Only a true value changes Type; assigning false does nothing, so Type changes only
            // when some option is switched on.
            set { if (value) { Type = CustomParameterType.Text; } }
        }

        public bool IsNormCodeType
        {
            get { return Type == CustomParameterType.NormCode; }
            set { if (value) { Type = CustomParameterType.NormCode; } }
        }

        public string QuantityField { get => _quantityField; set => SetProperty(ref _quantityField, value); }
        public double Multiplier { get => _multiplier; set => SetProperty(ref _multiplier, value); }

        // Formatting properties
        public bool Bold { get => _bold; set => SetProperty(ref _bold, value); }
        public bool Italic { get => _italic; set => SetProperty(ref _italic, value); }
        public bool Underline { get => _underline; set => SetProperty(ref _underline, value); }
        public string Alignment { get => _alignment; set => SetProperty(ref _alignment, value); }
        public int Width { get => _width; set => SetProperty(ref _width, value); }
        public string ForeColor { get => _foreColor; set => SetProperty(ref _foreColor, value); }
        public string CustomDisplayName
        {
            get => _customDisplayName;
            set { SetProperty(ref _customDisplayName, value); OnPropertyChanged(nameof(EffectiveDisplayName)); }
        }

        public string EffectiveDisplayName => string.IsNullOrWhiteSpace(_customDisplayName) ? Name : _customDisplayName;

        public void LoadFromFormat(ColumnFormat fmt)
        {
            Bold = fmt.Bold;
            Italic = fmt.Italic;
            Underline = fmt.Underline;
            Alignment = fmt.Alignment;
            // A stored width of zero or less falls back to 150, the same as the field's starting
            // value; for example, 0 becomes 150 and 80 stays 80.
            Width = fmt.Width > 0 ? fmt.Width : 150;
            ForeColor = fmt.ForeColor;
            CustomDisplayName = fmt.DisplayName;
        }

        /// <summary>
        /// Writes CustomDisplayName rather than EffectiveDisplayName, so an unset custom name stays
        /// empty in the returned format.
        /// </summary>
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
    }
}
