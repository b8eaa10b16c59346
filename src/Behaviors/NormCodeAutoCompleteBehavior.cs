/*
 * Adds type-ahead lookup of norm items to TextBoxes in the estimate grid and keeps one state
 * object per TextBox in a private attached property. Each edit restarts a 150 ms timer. When it
 * fires, the trimmed text is searched in the shared library and the matches are shown in a popup
 * that is built on first use. Arrow keys move the highlight, and Enter, Tab or a mouse click
 * commit it. Committing writes the code into the TextBox, pushes it through the binding, gives the
 * item to the nearest EstimateVM up the visual tree, then commits the grid edit. InjectNormLibrary
 * must run first, or typing never searches.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Estimate;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Behaviors;

/// <summary>
/// Attached behavior for NormCode TextBox autocomplete in the estimate DataGrid.
/// Shows a Popup with code + name as user types, keyboard navigation, Enter/Tab to commit.
/// </summary>
public static class NormCodeAutoCompleteBehavior
{
    /// <summary>
    /// One instance is shared by every TextBox that has the behavior. While it is null,
    /// OnTextChanged and ShowSuggestions return without doing anything.
    /// </summary>
    private static NormLibraryService? _normLibrary;

    public static void InjectNormLibrary(NormLibraryService normLibrary)
        => _normLibrary = normLibrary;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
            typeof(NormCodeAutoCompleteBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Holds the state for each TextBox, so this single static class can serve many TextBoxes at
    /// once. After Detach it is null, and every handler then returns early.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(AutoCompleteState),
            typeof(NormCodeAutoCompleteBehavior),
            new PropertyMetadata(null));

    private class AutoCompleteState
    {
        public Popup? Popup { get; set; }
        public ListBox? ListBox { get; set; }
        public DispatcherTimer Debouncer { get; } = new();
        /// <summary>
        /// Keeps the current tick delegate so OnTextChanged can unsubscribe it before subscribing a
        /// new one. Without this, every keystroke would add another handler, and one tick would run
        /// ShowSuggestions several times.
        /// </summary>
        public EventHandler? OnDebounceTickHandler { get; set; }
        /// <summary>
        /// Set on mouse-down inside the list and cleared on mouse-up. The focus loss caused by
        /// clicking the list then leaves the popup open long enough for the click to commit.
        /// </summary>
        public bool SuppressLostFocus { get; set; }
        /// <summary>
        /// Raised only while AcceptSelection writes the code into the TextBox, so that write does
        /// not queue a new search and reopen the popup.
        /// </summary>
        public bool SuppressTextChange { get; set; }

        /// <summary>
        /// Also stops the timer, so a search that is still pending cannot reopen the popup after it
        /// was closed.
        /// </summary>
        public void ClosePopup()
        {
            if (Popup != null) Popup.IsOpen = false;
            Debouncer.Stop();
        }
    }

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets that are not TextBoxes are ignored, both when enabling and when disabling.
        if (d is not TextBox tb) return;
        if ((bool)e.NewValue) Attach(tb);
        else Detach(tb);
    }

    private static AutoCompleteState? GetState(DependencyObject d)
        => d.GetValue(StateProperty) as AutoCompleteState;

    private static void SetState(DependencyObject d, AutoCompleteState s)
        => d.SetValue(StateProperty, s);

    private static void Attach(TextBox tb)
    {
        var state = new AutoCompleteState();
        SetState(tb, state);

        tb.TextChanged            += OnTextChanged;
        tb.PreviewKeyDown         += OnPreviewKeyDown;
        tb.LostFocus              += OnLostFocus;
        tb.Unloaded               += OnUnloaded;
        tb.Loaded                 += OnLoaded;
    }

    /// <summary>
    /// Focuses and selects all text on load, so the first key typed replaces the existing code.
    /// </summary>
    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.Focus();
            tb.SelectAll();
        }
    }

    /// <summary>
    /// Runs when IsEnabled turns false and on Unloaded. The Loaded handler is removed here as well.
    /// </summary>
    private static void Detach(TextBox tb)
    {
        tb.TextChanged    -= OnTextChanged;
        tb.PreviewKeyDown -= OnPreviewKeyDown;
        tb.LostFocus      -= OnLostFocus;
        tb.Unloaded       -= OnUnloaded;
        tb.Loaded         -= OnLoaded;
        GetState(tb)?.ClosePopup();
        // Clears the state so any handler still queued sees null and returns.
        SetState(tb, null!);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb) Detach(tb);
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        var state = GetState(tb);
        if (state == null || _normLibrary == null) return;
        if (state.SuppressTextChange) return;

        // Always reset debouncer and re-bind handler
        state.Debouncer.Stop();
        state.Debouncer.Tick -= state.OnDebounceTickHandler;
        // Captures this TextBox and its state, so the tick searches the text as it is when the
        // tick fires, not when the key was pressed.
        state.OnDebounceTickHandler = (_, _) =>
        {
            state.Debouncer.Stop();
            ShowSuggestions(tb, state);
        };
        state.Debouncer.Tick += state.OnDebounceTickHandler;
        // Typing "abc" quickly restarts the timer three times, so only one search runs, 150 ms
        // after the last key.
        state.Debouncer.Interval = TimeSpan.FromMilliseconds(150);
        state.Debouncer.Start();
    }

    private static void ShowSuggestions(TextBox tb, AutoCompleteState state)
    {
        var text = tb.Text?.Trim() ?? "";
        // Text that trims to fewer than two characters closes the popup; for example " a " becomes
        // "a", length 1.
        if (text.Length < 2 || _normLibrary == null)
        {
            state.ClosePopup();
            return;
        }

        // Passes a limit of 10 to the library, and materializes the result so it can be counted
        // and then bound.
        var items = _normLibrary.SearchByName(text, 10).ToList();
        if (items.Count == 0)
        {
            state.ClosePopup();
            return;
        }

        EnsurePopup(tb, state);
        state.ListBox!.ItemsSource = items;
        // The first match is preselected, so Enter or Tab commits it without any arrow keys.
        state.ListBox.SelectedIndex = 0;
        state.Popup!.IsOpen = true;
    }

    private static void EnsurePopup(TextBox tb, AutoCompleteState state)
    {
        // The popup and list are built once per state and reused for every later search.
        if (state.Popup != null) return;

        var listBox = new ListBox
        {
            MinWidth = 400, MaxHeight = 300,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xBD, 0xBD, 0xBD)),
            Background  = Brushes.White,
            ItemTemplate = CreateItemTemplate()
        };

        // All selection commits happen on MouseUp; Down only keeps LostFocus from closing the popup.
        listBox.PreviewMouseLeftButtonDown += (_, _) => { state.SuppressLostFocus = true; };
        listBox.PreviewMouseLeftButtonUp   += (s, args) =>
        {
            var source = args.OriginalSource as DependencyObject;
            // Walks up from the clicked element to its ListBoxItem. Clicks on the scrollbar or
            // border find none, commit nothing, but still clear the flag.
            while (source != null && source is not ListBoxItem)
                source = VisualTreeHelper.GetParent(source);
            if (source is ListBoxItem li && li.DataContext is NormItem item)
            {
                AcceptSelection(tb, state, item);
                args.Handled = true;
            }
            state.SuppressLostFocus = false;
        };

        // StaysOpen keeps the popup from closing itself on outside clicks; it closes only through
        // ClosePopup.
        var popup = new Popup
        {
            PlacementTarget = tb, Placement = PlacementMode.Bottom,
            StaysOpen = true, AllowsTransparency = true, Child = listBox
        };

        state.Popup = popup;
        state.ListBox = listBox;
    }

    /// <summary>
    /// Builds the item template in code: bold blue code, gray unit as "  (unit)", and the wrapped
    /// name capped at 380 wide inside the 400 minimum list width.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        // Code (bold, blue) + unit (gray) on top,
        // full name underneath with word-wrap for long descriptions.
        var template = new DataTemplate(typeof(NormItem));
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 4, 8, 4));

        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var codeText = new FrameworkElementFactory(typeof(TextBlock));
        codeText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Code"));
        codeText.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Consolas"));
        codeText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        codeText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2)));
        row.AppendChild(codeText);

        var unitText = new FrameworkElementFactory(typeof(TextBlock));
        unitText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Unit") { StringFormat = "  ({0})" });
        unitText.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        unitText.SetValue(TextBlock.FontSizeProperty, 11.0);
        row.AppendChild(unitText);
        panel.AppendChild(row);

        var nameText = new FrameworkElementFactory(typeof(TextBlock));
        nameText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        nameText.SetValue(TextBlock.FontSizeProperty, 12.0);
        nameText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        nameText.SetValue(FrameworkElement.MaxWidthProperty, 380d);
        panel.AppendChild(nameText);

        template.VisualTree = panel;
        return template;
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        var state = GetState(tb);
        if (state == null) return;

        // F4 is checked before the popup test, so it opens the full dialog whether or not
        // suggestions are showing.
        if (e.Key == Key.F4)
        {
            e.Handled = true;
            OpenFullDialog(tb);
            return;
        }

        // With no open popup, every other key goes through to the TextBox and grid unchanged.
        if (state.Popup == null || !state.Popup.IsOpen) return;

        switch (e.Key)
        {
            case Key.Down:
                // The highlight stops at the last item instead of wrapping. The key is still
                // handled so the caret does not move.
                if (state.ListBox != null && state.ListBox.SelectedIndex < state.ListBox.Items.Count - 1)
                {
                    state.ListBox.SelectedIndex++;
                    state.ListBox.ScrollIntoView(state.ListBox.SelectedItem);
                }
                e.Handled = true;
                break;

            case Key.Up:
                if (state.ListBox != null && state.ListBox.SelectedIndex > 0)
                {
                    state.ListBox.SelectedIndex--;
                    state.ListBox.ScrollIntoView(state.ListBox.SelectedItem);
                }
                e.Handled = true;
                break;

            case Key.Enter:
            case Key.Tab:
                // Marked handled only when an item is selected. Otherwise Enter and Tab keep their
                // normal grid behavior.
                if (state.ListBox?.SelectedItem is NormItem sel)
                {
                    AcceptSelection(tb, state, sel);
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                state.ClosePopup();
                e.Handled = true;
                break;
        }
    }

    private static void AcceptSelection(TextBox tb, AutoCompleteState state, NormItem norm)
    {
        // Snapshot EstimateVM and EstimateItem BEFORE any modification,
        // since DataGrid/CollectionView may recycle containers after edits.
        var entry = tb.DataContext as EstimateItem;
        // Both values are read before the text changes, because editing and committing can make
        // the grid recycle this TextBox.
        var vm    = FindParentDataContext<EstimateVM>(tb);

        state.ClosePopup();
        state.SuppressTextChange = true;
        // The flag is raised only around this assignment, so the text change does not queue a new
        // search.
        tb.Text = norm.Code;
        state.SuppressTextChange = false;

        // Commit binding immediately so Description auto-fill doesn't get overwritten.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // Direct call: no event routing / command CanExecute hurdles.
        if (entry != null && vm != null)
            vm.AssignNormToItem(entry, norm);

        // Commit grid editing + refresh CollectionView so new Quantity shows immediately.
        var dataGrid = FindParent<DataGrid>(tb);
        if (dataGrid != null)
        {
            // The cell is committed first, then the row, so the grid leaves edit mode with the new
            // code saved.
            dataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // The refresh is queued at Background priority so it runs after the commits and
            // bindings have settled.
            tb.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                dataGrid.Items.Refresh();
            });
        }
    }

    private static void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        var state = GetState(tb);
        if (state == null) return;
        // A press inside the list is in progress, so the popup stays open for the mouse-up to
        // commit.
        if (state.SuppressLostFocus) return;

        // Closing is deferred and the flag checked again, so a list press handled before this
        // callback still keeps the popup open.
        tb.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!state.SuppressLostFocus)
                state.ClosePopup();
        });
    }

    private static void OpenFullDialog(TextBox tb)
    {
        // Works only on rows bound to an EstimateItem; otherwise F4 does nothing beyond being
        // marked handled.
        if (tb.DataContext is not EstimateItem entry) return;

        // Find EstimateVM through parent DataContext
        var vm = FindParentDataContext<EstimateVM>(tb);
        if (vm == null) return;

        // Unlike AcceptSelection, this path goes through the command and respects its CanExecute
        // result.
        if (vm.BrowseNormCommand?.CanExecute(entry) == true)
            vm.BrowseNormCommand.Execute(entry);
    }

    private static T? FindParentDataContext<T>(DependencyObject child) where T : class
    {
        // Starts from the parent, so the TextBox's own DataContext is skipped. Returns the nearest
        // ancestor whose DataContext is a T, or null if there is none.
        var current = VisualTreeHelper.GetParent(child);
        while (current != null)
        {
            if (current is FrameworkElement fe && fe.DataContext is T ctx)
                return ctx;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// Returns the nearest visual ancestor of type T, or null when the tree ends without one.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var current = VisualTreeHelper.GetParent(child);
        while (current != null)
        {
            if (current is T parent) return parent;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
