/*
 * Palette panel of swatch buttons: eight theme colors, a strip of six shades for each of them, ten
 * standard colors, an Automatic button that picks black, and a button that opens
 * AdvancedColorDialog. Each pick sets SelectedColor, saves it through ColorSettings and raises
 * ColorSelected. ColorChanged is raised from the property callback only when the value actually
 * changes, while ColorSelected fires on every pick, including a repeat of the current color.
 * SelectedBrush follows SelectedColor for display.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalvoFen
{
    public partial class ColorPickerControl : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(
                nameof(SelectedColor),
                typeof(Color?),
                typeof(ColorPickerControl),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedColorChanged));

        public static readonly DependencyProperty SelectedBrushProperty =
           DependencyProperty.Register(
               nameof(SelectedBrush),
               typeof(Brush),
               typeof(ColorPickerControl),
               new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ColorPickerControl()
        {
            this.InitializeComponent();
            this.InitializeColors();

            // Set initial color from settings
            this.Loaded += ColorPickerControl_Loaded;
        }

        /// <summary>
        /// Applies the last saved color only when nothing set SelectedColor before load, so a bound
        /// value is kept.
        /// </summary>
        private void ColorPickerControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.SelectedColor.HasValue)
            {
                this.SelectedColor = ColorSettings.GetLastColor();
            }
        }

        public Color? SelectedColor
        {
            get => (Color?)this.GetValue(SelectedColorProperty);
            set => this.SetValue(SelectedColorProperty, value);
        }

        public Brush SelectedBrush
        {
            get => (Brush)this.GetValue(SelectedBrushProperty);
            set => this.SetValue(SelectedBrushProperty, value);
        }

        /// <summary>
        /// Receives only the new color, which may be null; the old value is not passed.
        /// </summary>
        public event EventHandler<Color?>? ColorChanged;

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerControl control = (ColorPickerControl)d;
            Color? newColor = (Color?)e.NewValue;

            // Update brush
            control.SelectedBrush = newColor.HasValue ? new SolidColorBrush(newColor.Value) : null;

            // Raise event
            control.ColorChanged?.Invoke(control, newColor);
        }

        /// <summary>
        /// Fills three grids built in markup: gridThemeColors gets 8 buttons, gridThemeShades gets
        /// 48, six per base color and base by base, and gridStandardColors gets 10.
        /// </summary>
        private void InitializeColors()
        {
            // Standard theme colors
            List<Color> themeColors = new List<Color>
            {
                Color.FromRgb(0, 0, 0),           // Black
                Color.FromRgb(68, 84, 106),       // Dark Blue-Gray
                Color.FromRgb(68, 114, 196),      // Blue
                Color.FromRgb(237, 125, 49),      // Orange
                Color.FromRgb(165, 165, 165),     // Gray
                Color.FromRgb(255, 192, 0),       // Gold
                Color.FromRgb(91, 155, 213),      // Light Blue
                Color.FromRgb(112, 173, 71)       // Green
            };

            // Add theme color main buttons
            foreach (var color in themeColors)
            {
                Button btn = this.CreateColorButton(color);
                this.gridThemeColors.Children.Add(btn);
            }

            // Add theme shades
            foreach (var baseColor in themeColors)
            {
                // Generate 6 shades for each base color
                var shades = new List<Color>
                {
                    this.LightenColor(baseColor, 0.8),  // Very light
                    this.LightenColor(baseColor, 0.6),  // Light
                    this.LightenColor(baseColor, 0.4),  // Medium light
                    this.LightenColor(baseColor, 0.2),  // Slightly light
                    baseColor,                           // Base
                    this.DarkenColor(baseColor, 0.25)   // Dark
                };

                // Order for each base: four tints from lightest to least light, then the base,
                // then one darker shade; for example base (68,114,196) yields (217,226,243) first
                // and (51,85,147) last.
                foreach (var shade in shades)
                {
                    Button btn = this.CreateColorButton(shade);
                    this.gridThemeShades.Children.Add(btn);
                }
            }

            // Standard colors row
            List<Color> standardColors = new List<Color>
            {
                Color.FromRgb(192, 0, 0),      // Dark Red
                Color.FromRgb(255, 0, 0),      // Red
                Color.FromRgb(255, 192, 0),    // Orange
                Color.FromRgb(255, 255, 0),    // Yellow
                Color.FromRgb(146, 208, 80),   // Light Green
                Color.FromRgb(0, 176, 80),     // Green
                Color.FromRgb(0, 176, 240),    // Light Blue
                Color.FromRgb(0, 112, 192),    // Blue
                Color.FromRgb(0, 32, 96),      // Dark Blue
                Color.FromRgb(112, 48, 160)    // Purple
            };

            foreach (var color in standardColors)
            {
                Button btn = this.CreateColorButton(color);
                this.gridStandardColors.Children.Add(btn);
            }
        }

        /// <summary>
        /// The color is stored in Tag so that ColorButton_Click can read it back without taking it
        /// from the brush; FindResource throws if ColorButtonStyle cannot be found.
        /// </summary>
        private Button CreateColorButton(Color color)
        {
            var btn = new Button
            {
                Background = new SolidColorBrush(color),
                Tag = color,
                Style = (Style)this.FindResource("ColorButtonStyle")
            };

            btn.Click += this.ColorButton_Click;
            return btn;
        }

        /// <summary>
        /// Moves each channel toward 255 by the given fraction and truncates: with amount 0.8, a
        /// channel of 68 becomes 68 + 187 * 0.8 = 217.6, stored as 217. Amounts from 0 to 1 keep
        /// the result within a byte.
        /// </summary>
        private Color LightenColor(Color color, double amount)
        {
            return Color.FromRgb(
                (byte)(color.R + (255 - color.R) * amount),
                (byte)(color.G + (255 - color.G) * amount),
                (byte)(color.B + (255 - color.B) * amount)
            );
        }

        /// <summary>
        /// Scales each channel toward 0: amount 0.25 keeps 75 percent, so 114 becomes 85.5, stored
        /// as 85.
        /// </summary>
        private Color DarkenColor(Color color, double amount)
        {
            return Color.FromRgb(
                (byte)(color.R * (1 - amount)),
                (byte)(color.G * (1 - amount)),
                (byte)(color.B * (1 - amount))
            );
        }

        /// <summary>
        /// Automatic counts as black and is saved and reported like any swatch pick.
        /// </summary>
        private void BtnAutomatic_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedColor = Colors.Black;
            ColorSettings.SaveLastColor(Colors.Black);
            this.ColorSelected?.Invoke(this, Colors.Black);
        }

        // ✅ New event for immediate selection
        public event EventHandler<Color?>? ColorSelected;

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons made by CreateColorButton carry a Color in Tag; other senders are
            // ignored.
            if (sender is Button btn && btn.Tag is Color selectedColor)
            {
                // If the color differs, this raises ColorChanged first and then ColorSelected
                // below, so a listener to both events gets two notifications for one new color.
                this.SelectedColor = selectedColor; // Update local state
                ColorSettings.SaveLastColor(selectedColor);

                // ✅ Fire immediate selection event
                this.ColorSelected?.Invoke(this, selectedColor);
            }
        }

        private void BtnMoreColors_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens on the current color or, when none is set, on the last saved one,
            // and is owned by the window that holds this control.
            var dialog = new AdvancedColorDialog(this.SelectedColor ?? ColorSettings.GetLastColor())
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns true only after OK; a cancel or close leaves the color unchanged.
            if (dialog.ShowDialog() == true)
            {
                this.SelectedColor = dialog.SelectedColor;
                ColorSettings.SaveLastColor(dialog.SelectedColor);

                // ✅ Fire immediate selection event for custom colors too
                this.ColorSelected?.Invoke(this, dialog.SelectedColor);
            }
        }
    }
}
