using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalvoFen.Behaviors
{
    /// <summary>
    /// TextBox'a yalnız rakam girişine izin verir ve değeri otomatik binlik ayraçla
    /// (`1234567` → `1.234.567`, geçerli kültüre göre) gösterir. Caret konumu korunur,
    /// bağlı kaynak özelliğe sayısal değer yazılır.
    ///
    /// Kullanım:  &lt;TextBox local:ThousandSeparatorBehavior.Enabled="True"/&gt;
    ///
    /// Çalışma akışı (kullanıcı bir tuşa bastığında):
    ///   1. PreviewTextInput → rakam değilse engelle.
    ///   2. TextChanged → text içinden rakamları (0-9) ayıkla, sayıya çevir,
    ///      #,##0 ile format et; text farklıysa caret'i rakam sayısına göre
    ///      yeniden konumla (ayraç eklenmesi caret'i kaydırır — telafi).
    /// </summary>
    public static class ThousandSeparatorBehavior
    {
        private static System.Globalization.CultureInfo Cult =>
            System.Globalization.CultureInfo.CurrentCulture;

        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool),
                typeof(ThousandSeparatorBehavior), new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox tb) return;
            if ((bool)e.NewValue)
            {
                tb.PreviewTextInput += OnPreviewTextInput;
                tb.TextChanged      += OnTextChanged;
                // Pasting skips PreviewTextInput, so it needs its own handler to filter out
                // non-digits.
                DataObject.AddPastingHandler(tb, OnPaste);
                // Yüklendiğinde mevcut değeri bir kez formatla.
                tb.Loaded += OnLoadedFormatOnce;
            }
            else
            {
                tb.PreviewTextInput -= OnPreviewTextInput;
                tb.TextChanged      -= OnTextChanged;
                DataObject.RemovePastingHandler(tb, OnPaste);
                tb.Loaded -= OnLoadedFormatOnce;
            }
        }

        private static void OnLoadedFormatOnce(object? sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
                Reformat(tb, keepCaret: false);
        }

        /// <summary>Girilen metinde rakam olmayan karakter varsa girişi engeller.</summary>
        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var text = e.Text;
            for (int i = 0; i < text.Length; i++)
                if (!char.IsDigit(text[i])) { e.Handled = true; return; }
        }

        /// <summary>Yapıştırılan metinde yalnız rakamları korur; metin yoksa yapıştırmayı iptal eder.</summary>
        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox) return;
            // Data that has no text, such as an image, is refused completely.
            if (!e.DataObject.GetDataPresent(DataFormats.Text)) { e.CancelCommand(); return; }

            // Rakam olmayan karakterleri (örn. "216." veya " 0 abc") ayıkla.
            var pasted = KeepDigits((string)e.DataObject.GetData(DataFormats.Text));
            var clean  = new DataObject();
            clean.SetData(DataFormats.Text, pasted);
            // Replacing the DataObject makes the paste insert only the digits; an all-non-digit
            // paste inserts nothing.
            e.DataObject = clean;
        }

        private static bool GetSuppress(DependencyObject o) => (bool)o.GetValue(SuppressProperty);
        private static void SetSuppress(DependencyObject o, bool v) => o.SetValue(SuppressProperty, v);

        /// <summary>
        /// This is a per-TextBox flag, so reformatting one box does not block another.
        /// </summary>
        private static readonly DependencyProperty SuppressProperty =
            DependencyProperty.RegisterAttached("Suppress", typeof(bool),
                typeof(ThousandSeparatorBehavior), new PropertyMetadata(false));

        /// <summary>
        /// TextChanged: kendi atamamızdan gelmiyorsa metni yeniden formatlar.
        /// </summary>
        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (GetSuppress(tb)) return;          // bizden olan tetik — döngüye girme
            Reformat(tb, keepCaret: true);
        }

        /// <summary>
        /// Rakamları ayıklar, binlik ayraçla formatlar ve kaynağa yazar. `keepCaret=true` → input akışı
        /// (caret rakam sayısına göre telafi edilir). `false` → caret metnin sonuna alınır.
        /// </summary>
        private static void Reformat(TextBox tb, bool keepCaret)
        {
            string oldText = tb.Text ?? "";
            // The caret is counted in digits instead of characters, because separators appear or
            // disappear around it.
            int oldCaret   = tb.SelectionStart;

            int digitsBefore = 0;
            for (int i = 0; i < oldCaret && i < oldText.Length; i++)
                if (char.IsDigit(oldText[i])) digitsBefore++;

            string digits = KeepDigits(oldText);
            // Leading zeros are removed, so "007" becomes "7" and "000" becomes empty text.
            digits = digits.TrimStart('0');
            if (digits.Length == 0) digits = "";

            string newText;
            if (digits.Length == 0)
            {
                newText = "";
            }
            else
            {
                // The input is cut to 18 digits so that the value always fits in a long; any
                // 18-digit number is below long.MaxValue.
                if (digits.Length > 18) digits = digits[..18];

                var n = long.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
                // Separators come from the current culture: 1234567 shows as "1.234.567" with a
                // dot group separator and as "1,234,567" with a comma.
                newText = n.ToString("#,##0", Cult);
            }

            if (newText == oldText)
            {
                // Even when the text is unchanged, the model still gets the value, so the source
                // stays in step after the initial format.
                PushCleanValueToSource(tb, digits);
                return;
            }

            // Döngüye girmeyi engelle: kendi atadığımız newText'in TextChanged'i suppress ile geçiştiriyoruz.
            SetSuppress(tb, true);
            // Suppress is cleared right after the assignment, because TextChanged runs
            // synchronously during the Text set.
            tb.Text = newText;
            SetSuppress(tb, false);
            // The value is written straight into the source, because the bound Text now contains
            // separators that may not convert back to a number.
            PushCleanValueToSource(tb, digits);

            if (!keepCaret)
            {
                tb.SelectionStart = newText.Length;
                return;
            }

            // Caret'ı digitsBefore'inci rakamın hemen arkasına konumla.
            int newCaret = 0;
            int count    = 0;
            if (digitsBefore <= 0)
            {
                newCaret = 0;
            }
            else
            {
                for (int i = 0; i < newText.Length; i++)
                {
                    if (char.IsDigit(newText[i]))
                    {
                        count++;
                        // Example: "1234" with the caret after "12" has digitsBefore 2, and in
                        // "1.234" the caret goes to index 3, just after "2".
                        if (count == digitsBefore) { newCaret = i + 1; break; }
                    }
                }
                // When leading zeros are removed there are fewer digits than digitsBefore, so the
                // caret goes to the end.
                if (count < digitsBefore) newCaret = newText.Length;
            }
            tb.SelectionStart  = Math.Max(0, Math.Min(newCaret, newText.Length));
            tb.SelectionLength = 0;
        }

        /// <summary>
        /// Text binding'inin kaynak özelliğine sayısal değeri doğrudan yazar (Convert.ChangeType ile
        /// özellik tipine çevrilerek). Rakam yoksa veya parse edilemezse 0 yazılır.
        /// </summary>
        private static void PushCleanValueToSource(TextBox tb, string digits)
        {
            var expr = tb.GetBindingExpression(TextBox.TextProperty);
            if (expr is null) return;
            if (expr.ParentBinding is null) return;

            double d = 0;
            // NumberStyles.None accepts digits only, which matches what KeepDigits produced.
            if (digits.Length > 0 && !double.TryParse(digits, System.Globalization.NumberStyles.None,
                                                     System.Globalization.CultureInfo.InvariantCulture, out d))
                d = 0;

            // ResolvedSource / ParentBinding.Path kullanarak Convert.ChangeType ile type-safe set et.
            try
            {
                var src = expr.ResolvedSource;
                var path = expr.ParentBinding.Path?.Path;
                if (src is null || string.IsNullOrEmpty(path)) return;

                // Only a simple property name on the resolved source works; a dotted path finds no
                // property and nothing is written.
                var pi = src.GetType().GetProperty(path);
                if (pi is null || !pi.CanWrite) return;
                // ChangeType turns the double into the property type, such as int, long or
                // decimal; an overflow or an unconvertible type ends in the catch.
                var converted = Convert.ChangeType(d, pi.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                // The value is written only when it differs, which avoids redundant change
                // notifications on every keystroke.
                if (!Equals(pi.GetValue(src), converted))
                    pi.SetValue(src, converted);
            }
            catch { /* model set edilemedi — sessiz geç */ }
        }

        /// <summary>Metinden yalnız rakam karakterlerini (char.IsDigit) döndürür.</summary>
        private static string KeepDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var buf = new System.Text.StringBuilder(s.Length);
            foreach (char c in s) if (char.IsDigit(c)) buf.Append(c);
            return buf.ToString();
        }
    }
}
