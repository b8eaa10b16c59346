/*
 * Models one row of a property grid, built from compact JSON objects together with its choice
 * options. FromJson and the static factories write backing fields directly, so building a row
 * raises no change notifications. After that, the setters raise PropertyChanged for the property
 * itself and for the properties derived from it. Kind decides which value state counts: Check for
 * "bool", Selected for "combo" and "lw", and Text for everything else. Sig captures a row's
 * structure apart from its value, and TakeValue copies value state from another row onto this one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.ViewProps
{
    public sealed class ViewPropOpt
    {
        public string Value { get; init; } = "";
        public string Label { get; init; } = "";
        public Thickness Indent { get; init; } = new(2, 1, 2, 1);
        public override string ToString() => Label;
    }

    public sealed class ViewPropRow : INotifyPropertyChanged
    {
        public string Group { get; init; } = "";
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "info";
        public string Unit { get; init; } = "";
        public bool AllowEmpty { get; init; }
        public string Tip { get; init; } = "";
        public string Hint { get; init; } = "";

        private string _autoHex = "";
        public string AutoHex
        {
            get => _autoHex;
            // Fallback colour that ColorHex uses when Text holds no hex code. A null value is
            // stored as an empty string.
            set { if (value == null) value = ""; if (_autoHex != value) { _autoHex = value; On(); On(nameof(Swatch)); On(nameof(ColorHex)); } }
        }
        public string ColorHex
        {
            get
            {
                // An eight-digit code is checked first, because HexRx would otherwise return only
                // its first six digits: "#FF112233" yields "#ff112233". Otherwise the first
                // six-digit code inside the text wins, so "fill #A1B2C3" gives "#a1b2c3". Failing
                // that, a code found in AutoHex is used, and with none the result is empty.
                var t = _text.Trim();
                if (t.Length == 9 && t[0] == '#' && Regex.IsMatch(t, "^#[0-9a-fA-F]{8}$")) return t.ToLowerInvariant();
                var m = HexRx.Match(t);
                if (m.Success) return m.Value.ToLowerInvariant();
                var a = HexRx.Match(_autoHex);
                return a.Success ? a.Value.ToLowerInvariant() : "";
            }
        }
        public string ColorLabel => _text.Length > 0 ? _text : (Hint.Length > 0 ? Hint : "Mặc định");
        public Func<ViewPropRow, object?, Task>? Commit { get; set; }

        private bool _disabled;
        public bool Disabled
        {
            get => _disabled;
            set { if (_disabled != value) { _disabled = value; On(); On(nameof(Enabled)); } }
        }
        public bool Enabled => !_disabled;

        private string _text = "";
        public string Text
        {
            get => _text;
            // Color rows also notify Swatch, ColorHex and ColorLabel, because all three are
            // computed from Text.
            set { if (value == null) value = ""; if (_text != value) { _text = value; On(); On(nameof(Display)); if (Kind == "color") { On(nameof(Swatch)); On(nameof(ColorHex)); On(nameof(ColorLabel)); } } }
        }

        private bool _check;
        public bool Check
        {
            get => _check;
            set { if (_check != value) { _check = value; On(); On(nameof(Display)); } }
        }

        private List<ViewPropOpt> _options = new();
        public List<ViewPropOpt> Options { get => _options; set { _options = value ?? new(); On(); } }
        private ViewPropOpt? _selected;
        public ViewPropOpt? Selected
        {
            get => _selected;
            set { if (!ReferenceEquals(_selected, value)) { _selected = value; On(); On(nameof(Display)); } }
        }

        public Brush Swatch
        {
            get
            {
                try
                {
                    var s = ColorHex;
                    // With no hex code, the trimmed text itself is tried as a colour name, or
                    // black if the text is empty. Anything ColorConverter rejects falls back to
                    // Brushes.Black.
                    if (s.Length == 0) s = _text.Trim().Length > 0 ? _text.Trim() : "#000000";
                    var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));
                    b.Freeze();
                    return b;
                }
                catch { return Brushes.Black; }
            }
        }

        public string Display => Kind switch
        {
            "bool" => _check ? "Có" : "Không",
            "combo" or "lw" => _selected?.Label ?? "",
            _ => _text
        };

        /// <summary>
        /// Includes group, key, kind, name and every value=label option pair but no value state.
        /// Two rows with the same Sig therefore differ only in what TakeValue copies.
        /// </summary>
        public string Sig => $"{Group}|{Key}|{Kind}|{Name}|{string.Join(",", _options.Select(o => o.Value + "=" + o.Label))}";

        public void TakeValue(ViewPropRow r)
        {
            // Selected is matched by option Value within this row's own options, and the current
            // selection stays when nothing matches. AutoHex is copied only for color rows.
            Disabled = r.Disabled;
            if (Kind == "color") AutoHex = r.AutoHex;
            Text = r.Text;
            Check = r.Check;
            if (Kind is "combo" or "lw")
                Selected = _options.FirstOrDefault(o => o.Value == r.Selected?.Value) ?? Selected;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void On([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private static readonly System.Text.RegularExpressions.Regex HexRx = new(@"#[0-9a-fA-F]{6}");

        /// <summary>
        /// Reads key k as text. Strings are kept as they are, numbers become their raw JSON text
        /// and booleans become "true" or "false". A missing key or any other kind gives an empty
        /// string.
        /// </summary>
        private static string Str(in JsonElement e, string k) =>
            e.TryGetProperty(k, out var v) ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), JsonValueKind.True => "true", JsonValueKind.False => "false", _ => "" } : "";

        public static ViewPropRow? FromJson(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // Short keys: t is the kind (default "info"), g the group, k the key, n the name, u
            // the unit, v the value, dis the disabled flag and o the options.
            var kind = Str(e, "t");
            if (kind.Length == 0) kind = "info";
            var opts = new List<ViewPropOpt>();
            if (e.TryGetProperty("o", out var oa) && oa.ValueKind == JsonValueKind.Array)
                foreach (var o in oa.EnumerateArray())
                    if (o.ValueKind == JsonValueKind.Array && o.GetArrayLength() >= 2)
                        opts.Add(new ViewPropOpt { Value = o[0].ValueKind == JsonValueKind.String ? o[0].GetString() ?? "" : o[0].GetRawText(), Label = o[1].ValueKind == JsonValueKind.String ? o[1].GetString() ?? "" : o[1].GetRawText() });
            var row = new ViewPropRow { Group = Str(e, "g"), Key = Str(e, "k"), Name = Str(e, "n"), Kind = kind, Unit = Str(e, "u"), Tip = Str(e, "tip"), _options = opts };
            row._disabled = e.TryGetProperty("dis", out var da) && da.ValueKind == JsonValueKind.True;
            var raw = Str(e, "v");
            // A bool row is checked only when v is JSON true or the string "true".
            if (kind == "bool") row._check = raw == "true";
            else if (kind is "combo" or "lw")
            {
                row._selected = opts.FirstOrDefault(o => o.Value == raw);
                // For "lw" with no exact match, a numeric v picks the option whose numeric Value
                // is nearest, and non-numeric values count as 0. For example, v 0.32 with options
                // 0.25 and 0.35 picks 0.35. Ties go to the earlier option because OrderBy is
                // stable.
                if (row._selected == null && kind == "lw" && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    row._selected = opts.OrderBy(o => Math.Abs((double.TryParse(o.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0) - d)).FirstOrDefault();
            }
            else row._text = raw;
            return row;
        }

        public static ViewPropRow Info(string g, string k, string n, string v, string tip = "") => new() { Group = g, Key = k, Name = n, Kind = "info", _text = v ?? "", Tip = tip };
        public static ViewPropRow Bool(string g, string k, string n, bool v, string tip = "") => new() { Group = g, Key = k, Name = n, Kind = "bool", _check = v, Tip = tip };
        public static ViewPropRow Button(string g, string k, string n, string label, string tip = "") => new() { Group = g, Key = k, Name = n, Kind = "btn", _text = label, Tip = tip };
        public static ViewPropRow Combo(string g, string k, string n, IEnumerable<ViewPropOpt> opts, string value, string tip = "")
        {
            var list = opts.ToList();
            // An unknown value falls back to the first option, and an empty list leaves Selected
            // null.
            return new() { Group = g, Key = k, Name = n, Kind = "combo", _options = list, _selected = list.FirstOrDefault(o => o.Value == value) ?? list.FirstOrDefault(), Tip = tip };
        }
    }
}
