/*
 * Routes keystrokes to the layout's tool modes, undo and redo, delete handlers and single-letter
 * tool shortcuts, and also holds small window helpers. The key handler checks keys in a fixed
 * order: Escape, then text-box focus, then the running plant or route mode, then Ctrl
 * combinations, then Delete, and last the bare letters. Each branch that acts marks the event
 * handled and returns. The handler chooses a branch from the shared _mode string and view-model
 * flags, and InOpenCombo keeps dropdowns from losing their keys.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Color = System.Windows.Media.Color;
using System.Windows.Media;
using System.Text.Json;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using WpfControl = System.Windows.Controls.Control;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfCheck = System.Windows.Controls.CheckBox;
using WpfButton = System.Windows.Controls.Button;
using WpfListBox = System.Windows.Controls.ListBox;

namespace GalvoFen.Anim4D
{
    public partial class SiteLayoutWIN : Window
    {
        // ── keyboard shortcuts ─────────────────────
        // a running tool mode (place/move/plant/route) owns Escape, Enter and Backspace;
        // the single-letter keys act only without modifiers and outside text boxes and dropdowns
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var mods = Keyboard.Modifiers;
            bool typing = Keyboard.FocusedElement is TextBox;

            // Escape is tested before the text-box check, so it cancels a tool mode or plant
            // drawing even while typing. Only when neither is active does it close the window, and
            // only if no text box or open dropdown would take the key.
            if (e.Key == Key.Escape)
            {
                if (_mode != null)
                {
                    e.Handled = true;
                    SiteBridge.CancelAsync();          // leave the running tool mode
                    return;
                }
                // Escape also cancels the plant-area drawing
                if (_vm.PlantActive)
                {
                    e.Handled = true;
                    BtnPlantCancel_Click(this, new RoutedEventArgs());
                    return;
                }
                if (typing || InOpenCombo())
                    return;                                     // leave it to the text box / dropdown
                e.Handled = true;
                Close();
                return;
            }
            // Every key below is ignored while a text box has focus, so letters, Delete and Ctrl+Z
            // stay with the text box.
            if (typing)
                return;

            // In plant mode Enter finishes only while a drawing is in progress; otherwise it falls
            // through to the shortcuts below, none of which match Enter.
            if (_mode == "plant" && mods == ModifierKeys.None
                && !(Keyboard.FocusedElement is ComboBox) && !InOpenCombo())
            {
                if (e.Key == Key.Enter && _vm.PlantDrawing)        // finish → side panel
                { e.Handled = true; BtnPlantFinish_Click(this, new RoutedEventArgs()); return; }
                if (e.Key == Key.Back)                // back one point
                { e.Handled = true; SiteBridge.PlantBackAsync(); return; }
            }

            // Route mode takes Enter whether or not points exist, and Backspace goes to the bridge
            // as a script call.
            if (_mode == "route" && mods == ModifierKeys.None
                && !(Keyboard.FocusedElement is ComboBox) && !InOpenCombo())
            {
                if (e.Key == Key.Enter)                  // end the line
                { e.Handled = true; BtnRouteFinish_Click(this, new RoutedEventArgs()); return; }
                if (e.Key == Key.Back)                  // back one point
                { e.Handled = true; SiteBridge.CallAsync("routeBack()"); return; }
            }

            // Modifiers are compared exactly, so Ctrl+Alt+Z does nothing. DoUndo's flag picks the
            // direction: false undoes, true redoes.
            if (e.Key == Key.Z && mods == ModifierKeys.Control)           // undo
            { e.Handled = true; DoUndo(false); return; }
            if ((e.Key == Key.Y && mods == ModifierKeys.Control)           // redo
                || (e.Key == Key.Z && mods == (ModifierKeys.Control | ModifierKeys.Shift)))
            { e.Handled = true; DoUndo(true); return; }
            // Ctrl+D is caught here, before the bare-letter switch, so a plain D still reaches the
            // measurement tool.
            if (e.Key == Key.D && mods == ModifierKeys.Control)           // duplicate
            { e.Handled = true; BtnDuplicate_Click(this, new RoutedEventArgs()); return; }

            // Delete acts on whatever holds keyboard focus, in this order: stage grid, route list,
            // road list, plan-stage grid, else the selected object. The route and road branches
            // also fire without list focus when their tab is showing, one is selected and no
            // object is selected, so a selected object takes precedence over the tab.
            if (e.Key == Key.Delete && mods == ModifierKeys.None
                && !(Keyboard.FocusedElement is ComboBox))
            {
                e.Handled = true;
                if (GridStages.IsKeyboardFocusWithin)
                    BtnStageDel_Click(this, new RoutedEventArgs());
                else if (LstRoutes.IsKeyboardFocusWithin                  // delete route / road
                    || (Equals(TabRight.SelectedItem, TabRoute) && _vm.SelectedRoute != null && _vm.SelectedItem == null))
                    BtnRouteDelete_Click(this, new RoutedEventArgs());
                else if (LstRoads.IsKeyboardFocusWithin
                    || (Equals(TabRight.SelectedItem, TabRoad) && _vm.SelectedRoad != null && _vm.SelectedItem == null))
                    BtnRoadDelete_Click(this, new RoutedEventArgs());
                else if (GridPlanStages.IsKeyboardFocusWithin)
                    BtnPlanStageDel_Click(this, new RoutedEventArgs());
                else
                    BtnDelete_Click(this, new RoutedEventArgs());
                return;
            }
            // Bare letters need no modifiers and no combo focus, so Shift+P or typing into a combo
            // is left alone.
            if (mods != ModifierKeys.None
                || Keyboard.FocusedElement is ComboBox || InOpenCombo())
                return;
            switch (e.Key)
            {
                case Key.P:   // place object mode
                    e.Handled = true; BtnPlace_Click(this, new RoutedEventArgs()); break;
                case Key.M:   // move gizmo on the selected object
                    e.Handled = true;
                    // M and G show the gizmo only when the view model allows moving, but the key
                    // is consumed either way.
                    if (_vm.CanMove) SetGizmo("translate");
                    break;
                case Key.B:   // discrete move along the surface
                    e.Handled = true; BtnMoveSurface_Click(this, new RoutedEventArgs()); break;
                case Key.E:   // edge-snap move mode
                    e.Handled = true; BtnEdge_Click(this, new RoutedEventArgs()); break;
                case Key.D:   // measurement tool
                    e.Handled = true; BtnMeasure_Click(this, new RoutedEventArgs()); break;
                case Key.F:   // focus selected in model
                    e.Handled = true; FocusSelectedAsync(); break;
                case Key.Q:   // no gizmo, idle
                    // An empty gizmo name clears the gizmo.
                    e.Handled = true; SetGizmo(""); break;
                case Key.G:   // same as M — move gizmo on the selected object
                    e.Handled = true;
                    if (_vm.CanMove) SetGizmo("translate");
                    break;
                case Key.R:   // 90° rotation in place/move, else rotate gizmo
                    e.Handled = true;
                    // Inside place or move mode, R rotates the pending object one step through the
                    // bridge; elsewhere it switches to the rotate gizmo if moving is allowed.
                    if (_mode == "place" || _mode == "move") SiteBridge.RotateAsync(1);
                    else if (_vm.CanMove) SetGizmo("rotate");
                    break;
            }
        }

        // ComboBox items, open dropdowns and the DatePicker calendar must not hijack keys.
        private bool InOpenCombo()
        {
            if (Keyboard.FocusedElement is ComboBoxItem) return true;
            if (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen) return true;
            // Catches focus on an element a ComboBox generated as its item container, even when it
            // is not itself a ComboBoxItem.
            if (Keyboard.FocusedElement is DependencyObject d
                && ItemsControl.ItemsControlFromItemContainer(d) is ComboBox) return true;
            if (Keyboard.FocusedElement is DatePicker dp && dp.IsDropDownOpen) return true;
            return false;
        }

        // push an in-progress text edit to the view model before it is replaced or closes
        private void CommitFocusedTextBox()
        {
            // Commits only text boxes in this window, and only when their binding holds an unsent
            // change. For example, a LostFocus binding edited but not yet left would otherwise
            // lose its value.
            if (Keyboard.FocusedElement is TextBox tb && Window.GetWindow(tb) == this)
            {
                var be = tb.GetBindingExpression(TextBox.TextProperty);
                if (be != null && be.IsDirty) be.UpdateSource();
            }
        }

        // status line at the bottom; orange for warnings
        private void SetStatus(string text, bool warn = false)
        {
            // After the window has closed, status text is dropped instead of being written to its
            // controls.
            if (_closed) return;
            TxtStatus.Text = text;
            // Warnings get a fixed orange brush. Otherwise the themed gray resource is looked up,
            // with the system gray as fallback when it is missing.
            TxtStatus.Foreground = warn
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x51, 0x00))
                : (TryFindResource("SOLVERIAGrayBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray);
        }

        // the whole tab header switches the tab
        private static void SelectTabOnClick(System.Windows.Controls.TabControl tc)
        {
            // Only tab items present at call time are hooked; items added later get no handler.
            // The preview handler runs before the header's content handles the press, so a press
            // anywhere on the header selects the tab; disabled or already selected tabs are
            // skipped.
            foreach (var o in tc.Items)
                if (o is System.Windows.Controls.TabItem ti)
                    ti.PreviewMouseLeftButtonDown += (s, _) =>
                    {
                        if (s is System.Windows.Controls.TabItem i && i.IsEnabled && !i.IsSelected)
                            i.IsSelected = true;
                    };
        }

        // inset keeps the content clear of the screen edge when maximized
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // A maximized borderless window extends past the screen edge, so a 7-unit margin pulls
            // the content back; it is removed again on restore.
            RootBorder.Margin = WindowState == WindowState.Maximized
                ? new Thickness(7) : new Thickness(0);
        }

        /// <summary>
        /// Toggles between maximized and normal; Window_StateChanged then adjusts the margin.
        /// </summary>
        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
