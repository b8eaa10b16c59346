/*
 * Drop-down color button: a toggle opens a popup that holds a ColorPickerControl, and the chosen
 * color flows back into SelectedColor, which binds two-way by default. OnSelectedColorChanged
 * keeps SelectedBrush and the inner picker in step and raises the bubbling ColorChanged routed
 * event. After a pick, the bound Command runs if it can execute, and the popup is closed. A
 * dependency property ignores assignments of an equal value, so re-picking the current color is
 * handled separately by pushing the bindings to their sources by hand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace GalvoFen
{
    public partial class ColorPickerButton : UserControl
    {
        // ✅ DEPENDENCY PROPERTIES
        public static readonly DependencyProperty SelectedColorProperty =
           DependencyProperty.Register(
               nameof(SelectedColor),
               typeof(Color?),
               typeof(ColorPickerButton),
               new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        /// <summary>
        /// Mirror of SelectedColor as a brush for display; OnSelectedColorChanged sets it to null
        /// when the color is cleared.
        /// </summary>
        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register(nameof(SelectedBrush), typeof(Brush), typeof(ColorPickerButton), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(ColorPickerButton), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(ColorPickerButton), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandTargetProperty =
            DependencyProperty.Register(nameof(CommandTarget), typeof(IInputElement), typeof(ColorPickerButton), new PropertyMetadata(null));

        public static readonly DependencyProperty AutoCloseOnSelectProperty =
            DependencyProperty.Register(nameof(AutoCloseOnSelect), typeof(bool), typeof(ColorPickerButton), new PropertyMetadata(true));

        // ✅ ROUTED EVENT
        public static readonly RoutedEvent ColorChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(ColorChanged), RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPickerButton));

        public ColorPickerButton()
        {
            InitializeComponent();

            // Set initial color from settings
            this.Loaded += ColorPickerButton_Loaded;

            // Subscribe to events
            this.colorPicker.ColorChanged += ColorPicker_ColorChanged;
            // ColorChanged arrives only when the inner picker's color really changes;
            // ColorSelected arrives on every swatch click, on Automatic and on a confirmed dialog.
            this.colorPicker.ColorSelected += ColorPicker_ColorSelected;
        }

        // ✅ Initialize with stored color
        private void ColorPickerButton_Loaded(object sender, RoutedEventArgs e)
        {
            // A color supplied by a binding or by markup before load wins; otherwise the last
            // color saved through ColorSettings is used.
            if (!this.SelectedColor.HasValue)
            {
                this.SelectedColor = ColorSettings.GetLastColor();
            }
        }

        // ✅ Color changed (from picker dialog or hex input)
        private void ColorPicker_ColorChanged(object sender, Color? color)
        {
            // Assigning here runs OnSelectedColorChanged, which refreshes the brush, raises the
            // routed event and writes the value back into the inner picker; the value is already
            // equal there, so the picker raises nothing more.
            this.SelectedColor = color;

            // Execute command
            if (this.Command?.CanExecute(this.CommandParameter) == true)
            {
                this.Command.Execute(this.CommandParameter);
            }

            // Close popup
            ClosePopup();
        }

        // ✅ Color selected from theme/standard colors
        private void ColorPicker_ColorSelected(object sender, Color? color)
        {
            // ✅ Re-assign to trigger update even if same color
            if (this.SelectedColor.HasValue && color.HasValue &&
                this.SelectedColor.Value == color.Value)
            {
                // Reached only when the picked color equals the current one, so no property
                // callback ran; when no binding is attached, nothing is pushed and only the
                // command and popup steps below take effect.
                if (color.HasValue)
                {
                    // STEP 1: Update Brush (for display)
                    BindingExpression? brushBinding = BindingOperations.GetBindingExpression(this, SelectedBrushProperty);
                    if (brushBinding != null)
                    {
                        // SetCurrentValue changes the value without replacing the binding, and
                        // UpdateSource then writes it to the source even though the target did not
                        // change, so the bound source sees the repeat pick.
                        this.SetCurrentValue(SelectedBrushProperty, new SolidColorBrush(color.Value));
                        brushBinding.UpdateSource(); // Force push to ViewModel
                    }

                    // ✅ STEP 2: Update Color - FORCE through UpdateSource
                    BindingExpression? colorBinding = BindingOperations.GetBindingExpression(this, SelectedColorProperty);
                    if (colorBinding != null)
                    {
                        // Set actual value; UpdateSource pushes it even though it did not change
                        this.SetCurrentValue(SelectedColorProperty, color);
                        // Same forced push for the color itself; a binding on SelectedColor would
                        // not otherwise be updated for a value that did not change.
                        colorBinding.UpdateSource(); // Force push to ViewModel
                    }
                }

                // Execute command
                if (this.Command?.CanExecute(this.CommandParameter) == true)
                {
                    this.Command.Execute(this.CommandParameter);
                }

                // Close popup
                ClosePopup();
            }
        }

        private void ClosePopup()
        {
            // Unchecks the toggle and closes the popup together, so the pressed look of the button
            // matches the closed popup; the null checks guard the named parts.
            if (this.toggleButton != null)
            {
                this.toggleButton.IsChecked = false;
            }
            if (this.popup != null)
            {
                this.popup.IsOpen = false;
            }
        }

        // ✅ Property Wrappers
        public Color? SelectedColor
        {
            // Null means no color is chosen yet; the Loaded handler fills it from the saved
            // settings.
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public Brush SelectedBrush
        {
            get => (Brush)GetValue(SelectedBrushProperty);
            set => SetValue(SelectedBrushProperty, value);
        }

        public System.Windows.Input.ICommand Command
        {
            get => (System.Windows.Input.ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public IInputElement CommandTarget
        {
            get => (IInputElement)GetValue(CommandTargetProperty);
            set => SetValue(CommandTargetProperty, value);
        }

        public bool AutoCloseOnSelect
        {
            get => (bool)GetValue(AutoCloseOnSelectProperty);
            set => SetValue(AutoCloseOnSelectProperty, value);
        }

        // ✅ Event Wrapper
        public event RoutedPropertyChangedEventHandler<Color?> ColorChanged
        {
            add => AddHandler(ColorChangedEvent, value);
            remove => RemoveHandler(ColorChangedEvent, value);
        }

        // ✅ Property Changed Callback
        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Called for every real change; a re-pick of the same color does not come here.
            var colorPickerButton = (ColorPickerButton)d;
            // Both values are boxed Color? values, so null on either side means no color.
            var oldColor = (Color?)e.OldValue;
            var newColor = (Color?)e.NewValue;

            // Update Brush (UI)
            colorPickerButton.SelectedBrush = newColor.HasValue ? new SolidColorBrush(newColor.Value) : null;

            // Update ColorPicker
            colorPickerButton.colorPicker.SelectedColor = newColor;

            // Raise event
            var args = new RoutedPropertyChangedEventArgs<Color?>(oldColor, newColor)
            {
                RoutedEvent = ColorChangedEvent
            };
            // The routed event carries the old and new values and bubbles to ancestors, so one
            // handler on a parent can listen to several buttons.
            colorPickerButton.RaiseEvent(args);
        }
    }
}
