/*
 * Modal RGB picker: three sliders and a hex text box edit one color, and every edit is funneled
 * through UpdatePreview, which rebuilds SelectedColor from the slider values and refreshes the
 * swatch and the hex and RGB labels. All handlers share the _isUpdating flag, so that sliders and
 * text written by code do not re-enter the handlers that caused the write. OK saves the color
 * through ColorSettings and makes ShowDialog return true; the close button makes it return false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GalvoFen
{
    public partial class AdvancedColorDialog : Window
    {
        /// <summary>
        /// Set while code writes sliders or text, so the change events those writes raise are
        /// ignored instead of recursing into UpdatePreview or the hex parser.
        /// </summary>
        private bool _isUpdating = false;

        public Color SelectedColor { get; set; }

        public AdvancedColorDialog()
        {
            this.InitializeComponent();
            this.SelectedColor = Colors.Black;
            this.UpdateUIFromColor(this.SelectedColor);
        }

        /// <summary>
        /// this() runs first and shows black, then the given color replaces it; SelectedColor ends
        /// up rebuilt from the sliders by FromRgb, so its alpha is 255.
        /// </summary>
        public AdvancedColorDialog(Color initialColor) : this()
        {
            this.SelectedColor = initialColor;
            this.UpdateUIFromColor(initialColor);
        }

        private void UpdateUIFromColor(Color color)
        {
            this._isUpdating = true;
            sliderRed.Value = color.R;
            sliderGreen.Value = color.G;
            sliderBlue.Value = color.B;
            this._isUpdating = false;
            this.UpdatePreview();
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this._isUpdating) return;
            this.UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Slider ValueChanged can fire while InitializeComponent is still building the tree,
            // before the later named elements are assigned.
            if (sliderRed == null || sliderGreen == null || sliderBlue == null) return;

            this._isUpdating = true;
            // Slider values are doubles, and the byte cast truncates, so 127.9 becomes 127.
            byte r = (byte)sliderRed.Value;
            byte g = (byte)sliderGreen.Value;
            byte b = (byte)sliderBlue.Value;

            this.SelectedColor = Color.FromRgb(r, g, b);

            if (colorPreview != null)
                colorPreview.Fill = new SolidColorBrush(this.SelectedColor);

            if (txtHex != null)
                txtHex.Text = $"#{r:X2}{g:X2}{b:X2}";

            if (txtRgbInfo != null)
                txtRgbInfo.Text = $"RGB: {r}, {g}, {b}";

            if (txtHexInfo != null)
                txtHexInfo.Text = $"Hex: #{r:X2}{g:X2}{b:X2}";
            this._isUpdating = false;
        }

        private void TxtHex_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (this._isUpdating) return;

            try
            {
                // Example: ff0000 becomes #ff0000, has length 7 and parses to red; three-digit or
                // alpha forms fail the length check and are ignored, and invalid digits throw and
                // are swallowed, so half-typed text leaves the sliders unchanged.
                string hex = txtHex.Text.Trim();
                if (!hex.StartsWith("#")) hex = "#" + hex;

                if (hex.Length == 7)
                {
                    Color color = (Color)ColorConverter.ConvertFromString(hex);
                    this._isUpdating = true;
                    sliderRed.Value = color.R;
                    sliderGreen.Value = color.G;
                    sliderBlue.Value = color.B;
                    this._isUpdating = false;
                    this.UpdatePreview();
                }
            }
            catch { }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // ✅ LƯU MÀU ĐÃ CHỌN VÀO FILE
            ColorSettings.SaveLastColor(this.SelectedColor);
            this.DialogResult = true;
            this.Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks start DragMove; double clicks are not passed to it.
            if (e.ClickCount == 1)
                this.DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
