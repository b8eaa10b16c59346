/*
 * Code-behind for a tree of SetItem nodes whose DataContext is a SetVM. It forwards selection to
 * the view model, selects the node under a right-click and implements drag-and-drop moves. A left
 * press records a start point and a candidate item. A mouse move starts DoDragDrop once the
 * pointer passes the system drag threshold, and the drag carries the item plus optional JSON text
 * describing its camera views. DragOver and Drop both use TryGetDrop to find the target node and a
 * Before, Inside or After position from the pointer's third of the row, then defer to vm.CanMove
 * and MoveItemCommand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Behaviors;
using GalvoFen.Sets;

namespace GalvoFen
{
    public partial class SetUC : UserControl
    {
        /// <summary>
        /// Measured relative to the window root (GetPosition(null)), so it is compared against move
        /// positions in the same space.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Cleared on every press and when a drag starts, so one press starts at most one drag.
        /// </summary>
        private SetItem? _dragCandidate;
        /// <summary>
        /// True while DoDragDrop is running, so a move event arriving in that time does not start a
        /// second drag.
        /// </summary>
        private bool _isDragging;

        public SetUC()
        {
            InitializeComponent();
            // The DataContext can be set after construction, so loading is requested once the
            // control is loaded.
            Loaded += (_, _) => (DataContext as SetVM)?.EnsureLoaded();
        }

        public void SetViewModel(SetVM vm) => DataContext = vm;

        /// <summary>
        /// The TreeView itself is passed as the command parameter, not the selected item.
        /// </summary>
        private void trvSet_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
            => (DataContext as SetVM)?.SetSelectedItemChange.Execute(trvSet);

        // ===== Right-click: just selects the item under the cursor. =====

        private void trvSet_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses outside any node are left unhandled; on a node, Handled stops the press
            // routing further.
            if (FindParent<TreeViewItem>((DependencyObject)e.OriginalSource) is TreeViewItem node)
            {
                node.IsSelected = true;
                e.Handled = true;
            }
        }

        // ============================ Drag & Drop ============================

        /// <summary>Gom các viewpoint/keyframe có góc nhìn hợp lệ của phần tử bị kéo (đi sâu qua
        /// Set/Camera/Animation con) thành JSON kèm theo dữ liệu kéo dạng text. Giới hạn độ sâu
        /// và số viewpoint.</summary>
        private static string? ViewDragText(SetItem item)
        {
            // Dictionaries make the serializer emit exactly these key names.
            var views = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
            void Walk(SetItem? s, int depth)
            {
                // Stops below depth 8 and at 24 views; the count is checked before each add, so
                // there are never more than 24.
                if (s == null || depth > 8 || views.Count >= 24) return;
                // A viewpoint or keyframe with a missing or invalid view falls through both
                // branches and is ignored.
                if ((s.Type == SetType.Viewpoint || s.Type == SetType.Keyframe) && s.View != null && s.View.IsValid)
                {
                    var v = s.View;
                    views.Add(new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["id"] = s.Id ?? "", ["name"] = s.Name ?? "",
                        ["view"] = new System.Collections.Generic.Dictionary<string, double>
                        {
                            ["px"] = v.Px, ["py"] = v.Py, ["pz"] = v.Pz,
                            ["tx"] = v.Tx, ["ty"] = v.Ty, ["tz"] = v.Tz, ["fov"] = v.Fov,
                        },
                        ["env"] = v.Env ?? "",
                    });
                }
                else if (s.Type == SetType.Set || s.Type == SetType.CameraFolder || s.Type == SetType.Animation)
                {
                    // Only Set, CameraFolder and Animation nodes are descended into.
                    if (s.Sets != null) foreach (var c in s.Sets) Walk(c, depth + 1);
                }
            }
            Walk(item, 0);
            // Null means the drag carries no text formats at all.
            if (views.Count == 0) return null;
            var payload = new System.Collections.Generic.Dictionary<string, object?> { ["views"] = views };
            // Produces the marker followed by JSON, e.g.
            // {"views":[{"id":"a","name":"b","view":{"px":1,…,"fov":60},"env":""}]}.
            return "galvofen-view:" + System.Text.Json.JsonSerializer.Serialize(payload);
        }

        /// <summary>Tìm hàng cha nhưng KHÔNG bỏ qua phần tử gốc.</summary>
        private static T? FindSelfOrParent<T>(DependencyObject? current) where T : DependencyObject
        {
            // Unlike FindParent, this checks the starting element itself first.
            if (current is T hit) return hit;
            return current == null ? null : FindParent<T>(current);
        }

        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // VisualTreeHelper.GetParent throws for non-visual elements such as text Runs, so
            // those climb the logical tree instead.
            DependencyObject? parent = child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(child)
                : System.Windows.LogicalTreeHelper.GetParent(child);

            // Reaching the root without a match ends the recursion with null.
            if (parent == null) return null;
            if (parent is T match) return match;
            return FindParent<T>(parent);
        }

        private void trvSet_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Recorded before the early returns, so the threshold always measures from this press.
            _dragStart = e.GetPosition(null);
            // Cleared first, so a press on a text box, toggle or empty area cannot drag a
            // previously pressed item.
            _dragCandidate = null;
            if (e.OriginalSource is not DependencyObject source) return;

            // Không bắt đầu kéo từ ô đổi tên (TextBox) hay nút mở/đóng (ToggleButton).
            if (FindSelfOrParent<TextBox>(source) != null) return;
            if (FindSelfOrParent<System.Windows.Controls.Primitives.ToggleButton>(source) != null) return; // expander/arrow

            var node = FindSelfOrParent<TreeViewItem>(source);
            // Null when the press is outside a node or the node's DataContext is not a SetItem.
            _dragCandidate = node?.DataContext as SetItem;
        }

        private void trvSet_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging || _dragCandidate == null || e.LeftButton != MouseButtonState.Pressed) return;
            // Items being renamed or marked fixed never start a drag.
            if (_dragCandidate.IsInEditMode || _dragCandidate.IsFixed) return;

            var pos = e.GetPosition(null);
            // The drag starts only once movement reaches the system minimum on either axis; e.g.
            // with a 4 px minimum, a 3 px by 2 px jitter is ignored.
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var dragged = _dragCandidate;
            _dragCandidate = null;
            _isDragging = true;
            try
            {
                // The typed format lets DragOver and Drop in this tree get the dragged instance
                // back.
                var data = new DataObject(typeof(SetItem), dragged);
                // Kèm JSON các viewpoint dạng text cho nơi nhận bên ngoài cây Set.
                try
                {
                    // A failure while building the text payload is swallowed, so the drag within
                    // the tree still goes ahead.
                    if (ViewDragText(dragged) is string viewPayload)
                    {
                        data.SetData(DataFormats.UnicodeText, viewPayload);
                        data.SetData(DataFormats.Text, viewPayload);
                    }
                }
                catch (Exception) { }
                // DoDragDrop blocks until the drop or cancel; the finally block resets the flag
                // even if it throws.
                DragDrop.DoDragDrop(trvSet, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                _isDragging = false;
            }
        }

        private bool TryGetDrop(DragEventArgs e, out SetItem? dragged, out SetItem? target, out DropPosition position)
        {
            // Drags from outside that carry no SetItem are rejected.
            dragged = e.Data.GetDataPresent(typeof(SetItem)) ? e.Data.GetData(typeof(SetItem)) as SetItem : null;
            target = null;
            position = DropPosition.Inside;

            if (dragged == null)
                return false;

            var node = FindSelfOrParent<TreeViewItem>(e.OriginalSource as DependencyObject);
            target = node?.DataContext as SetItem;
            if (target == null) return false;

            // Elements live inside the ControlTemplate — resolve them through Template.FindName.
            FrameworkElement? element = node!.Template?.FindName("ItemBorder", node) as FrameworkElement;
            // The header border is measured because an expanded TreeViewItem's own height includes
            // its children; the fallback order is ItemBorder, then PART_Header, then the node
            // itself.
            if (element == null)
            {
                element = node.Template?.FindName("PART_Header", node) as FrameworkElement ?? node;
            }
            double itemHeight = element.ActualHeight > 0 ? element.ActualHeight : node.ActualHeight;
            double y = e.GetPosition(element).Y;

            // Example: for a 30 px row, y < 10 gives Before, y > 20 gives After, and 10 to 20
            // gives Inside.
            if (y < itemHeight / 3) position = DropPosition.Before;
            else if (y > 2 * itemHeight / 3) position = DropPosition.After;
            else position = DropPosition.Inside;
            return true;
        }

        private void trvSet_DragOver(object sender, DragEventArgs e)
        {
            var vm = DataContext as SetVM;
            // Short-circuiting means CanMove runs only after TryGetDrop returned true, at which
            // point both items are non-null.
            if (vm == null || !TryGetDrop(e, out var dragged, out var target, out var position) ||
                !vm.CanMove(dragged!, target!, position))
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                // A viewpoint dropped onto an animation/keyframe is shown as a Copy.
                TryGetDrop(e, out var d, out var t, out var _);
                // A viewpoint dropped onto an animation or keyframe shows the Copy cursor; every
                // other allowed drop shows Move.
                bool isPointAnim = d!.Type == SetType.Viewpoint
                    && (t!.Type == SetType.Animation || t.Type == SetType.Keyframe);
                e.Effects = isPointAnim ? DragDropEffects.Copy : DragDropEffects.Move;
            }
            // Marking the event handled keeps default drag handling from replacing the chosen
            // effect.
            e.Handled = true;
        }

        private void trvSet_Drop(object sender, DragEventArgs e)
        {
            // Handled is set first, so every early return below still marks the drop as handled.
            e.Handled = true;
            var vm = DataContext as SetVM;
            if (vm == null) return;

            if (!TryGetDrop(e, out var dragged, out var target, out var position)) return;
            // CanMove is checked again because the drop point can differ from the last DragOver.
            if (!vm.CanMove(dragged!, target!, position)) return;

            var param = new DragDropParameter { DraggedItem = dragged!, TargetItem = target!, DropPosition = position };
            if (vm.MoveItemCommand.CanExecute(param))
                vm.MoveItemCommand.Execute(param);
        }
    }
}
